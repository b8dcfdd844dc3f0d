/*
 * Maps the two-value RegistryHive onto the Windows registry roots and reads or writes one named
 * string value under a subkey path. ExistsWithNonEmptyValue is built on ReadString, so a missing
 * key, a missing value, a value of another registry type and an empty string all count as absent.
 */
using Microsoft.Win32;

namespace SelbeRio.Data.Registry
{
    public enum RegistryHive
    {
        CurrentUser,
        LocalMachine
    }

    public interface IRegistryHelper
    {
        bool ExistsWithNonEmptyValue(RegistryHive hive, string keyPath, string valueName);
        string ReadString(RegistryHive hive, string keyPath, string valueName);
        void WriteString(RegistryHive hive, string keyPath, string valueName, string value);
    }

    /// <summary>
    /// Reads and writes string values of the system registry.
    /// </summary>
    public class RegistryHelper : IRegistryHelper
    {
        private static RegistryKey Root(RegistryHive hive)
        {
            // Any value other than LocalMachine, an out-of-range cast included, falls to
            // CurrentUser.
            return hive == RegistryHive.LocalMachine ? Microsoft.Win32.Registry.LocalMachine : Microsoft.Win32.Registry.CurrentUser;
        }

        public bool ExistsWithNonEmptyValue(RegistryHive hive, string keyPath, string valueName)
        {
            return !string.IsNullOrEmpty(ReadString(hive, keyPath, valueName));
        }

        /// <summary>
        /// Null when the key or the value is missing.
        /// </summary>
        public string ReadString(RegistryHive hive, string keyPath, string valueName)
        {
            using (var key = Root(hive).OpenSubKey(keyPath))
            {
                // The as cast turns a non-string value, such as a DWORD, into null rather than
                // throwing.
                return key?.GetValue(valueName) as string;
            }
        }

        /// <summary>
        /// Creates the key when it is missing.
        /// </summary>
        public void WriteString(RegistryHive hive, string keyPath, string valueName, string value)
        {
            using (var key = Root(hive).CreateSubKey(keyPath))
            {
                key.SetValue(valueName, value, RegistryValueKind.String);
            }
        }
    }
}
