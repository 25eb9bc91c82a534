/*
 * Collects installed programs from the registry's Uninstall keys, without using WMI. get creates
 * an empty list and dictionary, then parseKeys reads the machine-wide Uninstall key, its
 * WOW6432Node counterpart and, except on NT version 6.1, the current user's Uninstall key.
 * parseUninstallEntry turns each subkey that has a DisplayName into one entry, keyed by name,
 * vendor and version, so a product found under several keys is kept once. The distinct entries are
 * then copied into ProductList. An exception escaping the parse is logged and leaves ProductList
 * empty.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Runtime.Serialization;

namespace galvozo
{
    /// <summary>
    /// Returns information about all products installed on the system.
    /// </summary>
    class InstalledProductInfo
    {
        /// <summary>
        /// Data-contract record whose members are omitted when null. Whenever a name exists,
        /// parseUninstallEntry fills a missing Vendor or Version with Unknown.
        /// </summary>
        [DataContractAttribute]
        public struct InstalledProduct
        {
            private string vendor;
            private string name;
            private string version;
            private string description;

            [DataMemberAttribute(EmitDefaultValue = false, Order = 1)]
            public string Vendor { get { return vendor; } set { vendor = value; } }
            [DataMemberAttribute(EmitDefaultValue = false, Order = 2)]
            public string Name { get { return name; } set { name = value; } }
            [DataMemberAttribute(EmitDefaultValue = false, Order = 3)]
            public string Version { get { return version; } set { version = value; } }
            [DataMemberAttribute(EmitDefaultValue = false, Order = 4)]
            public string Description { get { return description; } set { description = value; } }
        }
        public List<InstalledProduct> ProductList;
        /// <summary>
        /// Deduplication map keyed as Name;Vendor;Version. parseUninstallEntry adds to it without
        /// creating it, so get must create it first.
        /// </summary>
        public Dictionary<string, InstalledProduct> Products;
        private string error;

        /// <summary>
        /// Error message property.
        /// </summary>
        public string Error { get { return error; } set { error = value; } }

        /// <summary>
        /// A root of 0 opens the key under HKEY_LOCAL_MACHINE; any other value opens it under
        /// HKEY_CURRENT_USER. A missing key gives null, and the method returns without adding
        /// anything. Subkeys without a DisplayName are closed and skipped.
        /// </summary>
        private void parseUninstallEntry(int root, string key)
        {
            RegistryKey regkey = null;
            if (root == 0)
            {
                try
                {
                    regkey = Registry.LocalMachine.OpenSubKey(key);
                }
                catch (NullReferenceException)
                {
                    regkey = null;
                }
            }
            else
            {
                try
                {
                    regkey = Registry.CurrentUser.OpenSubKey(key);
                }
                catch (NullReferenceException)
                {
                    regkey = null;
                }
            }
            if (regkey != null)
            {
                string[] subkeys;
                try
                {
                    subkeys = regkey.GetSubKeyNames();
                }
                catch (NullReferenceException)
                {
                    return;
                }
                foreach (string subkey_name in subkeys)
                {
                    RegistryKey subkey = regkey.OpenSubKey(subkey_name);
                    if (subkey != null)
                    {
                        InstalledProduct ip = new InstalledProduct();
                        if (subkey.GetValue("DisplayName") != null)
                        {
                            ip.Name = subkey.GetValue("DisplayName").ToString();
                            // Description receives the same DisplayName text, since no separate
                            // description value is read.
                            ip.Description = subkey.GetValue("DisplayName").ToString();
                        }
                        if (subkey.GetValue("Publisher") != null)
                            ip.Vendor = subkey.GetValue("Publisher").ToString();
                        if (subkey.GetValue("DisplayVersion") != null)
                            ip.Version = subkey.GetValue("DisplayVersion").ToString();

                        if (!string.IsNullOrEmpty(ip.Name))
                        {
                            // Defaults are applied before the key is built, so a product missing
                            // Publisher or DisplayVersion still gets a complete key.
                            if (string.IsNullOrEmpty(ip.Vendor))
                                ip.Vendor = "Unknown";
                            if (string.IsNullOrEmpty(ip.Version))
                                ip.Version = "Unknown";
                            // For example, DisplayName Foo with no Publisher and DisplayVersion
                            // 2.1 gives the key Foo;Unknown;2.1.
                            string productKey = ip.Name + ";" + ip.Vendor + ";" + ip.Version;
                            // Description always equals Name, so two entries with the same key
                            // match in all four fields. Keeping the first one seen therefore loses
                            // nothing.
                            if (!Products.ContainsKey(productKey))
                                Products.Add(productKey, ip);
                        }
                        else
                        {
                            subkey.Close();
                            continue;
                        }
                        subkey.Close();
                    }
                }
                regkey.Close();
            }
        }
        private void parseKeys()
        {
            string uninstall_key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            string wow6432node_key = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
            parseUninstallEntry(0, uninstall_key);
            // Read from the same root as the native key. If this path doesn't exist, OpenSubKey
            // returns null and it contributes nothing.
            parseUninstallEntry(0, wow6432node_key);

            OperatingSystem os = Environment.OSVersion;
            Version v = os.Version;
            // On NT version 6.1 the current-user Uninstall key is not read at all. On other
            // versions it is read after the two machine-wide keys.
            if (os.Platform == PlatformID.Win32NT && v.Major == 6 && v.Minor == 1)
            {
                return;
            }
            parseUninstallEntry(1, uninstall_key);
        }

        /// <summary>
        /// Gets information about all products installed. Debug messages
        /// are outputted through the reference to the LogWriter instance.
        /// </summary>
        /// <param name="log">LogWriter instance.</param>
        public void get(LogWriter log)
        {
            try
            {
                ProductList = new List<InstalledProduct>();
                Products = new Dictionary<string, InstalledProduct>();
                parseKeys();
                // ProductList receives one entry per distinct key, so its count equals
                // Products.Count.
                foreach (string key in Products.Keys)
                {
                    ProductList.Add(Products[key]);
                }
            }
            catch (Exception e)
            {
                log.LogWrite("InstalledProduct Exception: " + e.Message);
            }
        }
    }
}
