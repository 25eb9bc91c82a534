/*
 * Gathers BIOS details either from WMI's Win32_BIOS class or from registry values under
 * HARDWARE\DESCRIPTION\System. get always creates a fresh BiosInfoList first. It then queries WMI,
 * or calls getByRegistry when use_wmi is false or the WMI path throws. getByRegistry adds to that
 * list without creating it, so it relies on get having run first. Result becomes true when either
 * path completes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace galvozo
{
    /// <summary>
    /// Returns BIOS information about the operating system.
    /// </summary>
    class BiosInfo
    {
        /// <summary>
        /// Plain record with no data-contract attributes. Its Error member is not assigned anywhere
        /// in this class.
        /// </summary>
        public struct BiosInfoStruct
        {
            private List<string> biosVersion;
            private string manufacturer;
            private string version;
            private string releaseDate;
            private string status;
            private string error;
            private string serialnumber;

            public List<string> BIOSVersion { get { return biosVersion; } set { biosVersion = value; } }
            public string Manufacturer { get { return manufacturer; } set { manufacturer = value; } }
            public string Version { get { return version; } set { version = value; } }
            public string ReleaseDate { get { return releaseDate; } set { releaseDate = value; } }
            public string Status { get { return status; } set { status = value; } }
            public string Error { get { return error; } set { error = value; } }
            public string SerialNumber { get { return serialnumber; } set { serialnumber = value; } }
        }
        public List<BiosInfoStruct> BiosInfoList;
        public bool Result = false;

        /// <summary>
        /// Builds at most one entry: BIOSVersion goes into Version, BIOSVendor into Manufacturer,
        /// BIOSReleaseDate into ReleaseDate, and the parent key's SystemBiosVersion into the
        /// BIOSVersion list. If the BIOS key can't be opened, nothing is added and Result is
        /// unchanged. On this path Status is always OK and SerialNumber stays null.
        /// </summary>
        private void getByRegistry()
        {
            SysInfoRegistry registry = new SysInfoRegistry();
            Microsoft.Win32.RegistryKey subKey = registry.RegOpenKey(0, "HARDWARE\\DESCRIPTION\\System\\BIOS");
            if (subKey != null)
            {
                BiosInfoStruct bis = new BiosInfoStruct();
                Object o = subKey.GetValue("BIOSVersion");
                if (o != null)
                    bis.Version = o.ToString();
                o = subKey.GetValue("BIOSVendor");
                if (o != null)
                    bis.Manufacturer = o.ToString();
                o = subKey.GetValue("BIOSReleaseDate");
                if (o != null)
                    bis.ReleaseDate = o.ToString();
                subKey.Close();
                Microsoft.Win32.RegistryKey subKey2 = registry.RegOpenKey(0, "HARDWARE\\DESCRIPTION\\System");
                if (subKey2 != null)
                {
                    o = subKey2.GetValue("SystemBiosVersion");
                    if (o != null)
                    {
                        bis.BIOSVersion = new List<string>();
                        // The cast requires the value to be a multi-string. Any other registry
                        // type throws InvalidCastException, which this method does not catch.
                        string[] versions = (string[])subKey2.GetValue("SystemBiosVersion");
                        for (int i = 0; i < versions.Length; i++)
                            bis.BIOSVersion.Add(versions[i]);
                    }
                    subKey2.Close();
                }
                bis.Status = "OK";
                BiosInfoList.Add(bis);
                Result = true;
            }
        }

        /// <summary>
        /// Gets information about BIOS. Debug messages
        /// are outputted through the reference to the LogWriter instance.
        /// use_wmiparameter switches on/off using WMI.
        /// </summary>
        /// <param name="log">LogWriter instance.</param>
        /// <param name="use_wmi">Switches on/off using WMI.</param>
        public void get(LogWriter log, bool use_wmi)
        {
            // The list is created before either path runs, so getByRegistry always has a list to
            // add to, whichever branch calls it.
            BiosInfoList = new List<BiosInfoStruct>();
            if (use_wmi)
            {
                try
                {
                    ManagementObjectSearcher myBiosInfoSearcher = new ManagementObjectSearcher("select * from Win32_BIOS");
                    // One struct variable serves the whole loop. Because it is a value type, each
                    // Add stores a copy of the fields it holds at that moment.
                    BiosInfoStruct bis = new BiosInfoStruct();

                    foreach (ManagementObject mo in myBiosInfoSearcher.Get())
                    {
                        if (mo["BIOSVersion"] != null)
                        {
                            // WMI returns BIOSVersion as a string array. Each element is copied in
                            // order into a newly created list.
                            string[] versions = (string[])mo["BIOSVersion"];
                            bis.BIOSVersion = new List<string>();
                            for (int i = 0; i < versions.Length; i++)
                                bis.BIOSVersion.Add(versions[i]);
                        }
                        if (mo["SerialNumber"] != null)
                        {
                            bis.SerialNumber = mo["SerialNumber"].ToString();
                        }
                        if (mo["Manufacturer"] != null)
                            bis.Manufacturer = mo["Manufacturer"].ToString();
                        if (mo["Version"] != null)
                            bis.Version = mo["Version"].ToString();
                        if (mo["ReleaseDate"] != null)
                            bis.ReleaseDate = mo["ReleaseDate"].ToString();
                        if (mo["Status"] != null)
                            bis.Status = mo["Status"].ToString();
                        BiosInfoList.Add(bis);
                    }
                    Result = true;
                }
                catch (Exception e)
                {
                    log.LogWrite("BiosInfo Exception: " + e.Message);
                    // On a WMI failure, the registry entry is appended after any entries the loop
                    // had already added, so the list can hold results from both sources.
                    getByRegistry();
                }
            }
            else
            {
                getByRegistry();
            }
        }
    }
}
