/*
 * Opens registry subkeys read-only under the local machine hive, returning null when the hive
 * selector is unsupported or the subkey does not exist.
 */
using System;
using Microsoft.Win32;

namespace galvozo
{
    internal class SysInfoRegistry
    {
        public RegistryKey RegOpenKey(int MainHive, string key)
        {
            // MainHive 0 opens a key under HKLM; other values return null.
            RegistryKey resultkey = null;
            if (MainHive == 0) {
                try {
                    resultkey = Registry.LocalMachine.OpenSubKey(key);
                }
                catch (NullReferenceException) {
                    resultkey = null;
                }
            }
            return resultkey;
        }
    }
}
