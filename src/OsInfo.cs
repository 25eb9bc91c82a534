/*
 * Gathers operating system identity into OsInfoList as OsInfoStruct records, taken from the
 * Win32_OperatingSystem management class or from registry values under the Windows NT
 * CurrentVersion key and the NLS Locale key. get is the entry point: it always replaces OsInfoList
 * with a new list, then, when use_wmi is true, turns every returned management object into one
 * record. If the query or its enumeration throws, get logs the message and calls getByRegistry,
 * which appends one more record. Records added before such a failure stay in the list. Both paths
 * set Result to true, and nothing here sets it back to false.
 */
using System;
using System.Management;
using System.Security.Principal;
using System.Runtime.Serialization;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Globalization;

namespace galvozo
{
    /// <summary>
    /// Holds the outcome of the last get call in two public fields, so a caller must call get
    /// before reading OsInfoList or Result.
    /// </summary>
    class OsInfo
    {
        /// <summary>
        /// The Order values fix the sequence of members when serialized. String members marked
        /// EmitDefaultValue = false are left out while null, but every int member, Error and
        /// FullBuildNumber are always written, so a missing number serializes as 0.
        /// </summary>
        [DataContract]
        public struct OsInfoStruct
        {
            private int buildNumber;
            private string buildType;
            private string version;
            private string bootDevice;
            private string caption;
            private string systemDevice;
            private string systemDrive;
            private string oSArchitecture;
            private string serialNumber;
            private string windowsDirectory;
            private int codeSet;
            private int countryCode;
            private int locale;
            private int _servicePackMajorVersion;
            private int _servicePackMinorVersion;
            private string error;

            /// <summary>
            /// Build number text, extended with "." and the UBR registry value when that value
            /// exists: a build of 19045 and a UBR of 3803 give "19045.3803".
            /// </summary>
            private string _fullbuildnumber;
            
            [DataMember(Order=1)]
            public int BuildNumber
            {
                get { return buildNumber; }
                set { buildNumber = value; }
            }
            [DataMember(EmitDefaultValue = false, Order = 2)]
            public string BuildType
            {
                get { return buildType; }
                set { buildType = value; }
            }
            [DataMember(EmitDefaultValue = false, Order = 3)]
            public string Version
            {
                get { return version; }
                set { version = value; }
            }
            [DataMember(EmitDefaultValue = false, Order = 4)]
            public string BootDevice
            {
                get { return bootDevice; }
                set { bootDevice = value; }
            }
            [DataMember(EmitDefaultValue = false, Order = 5)]
            public string Caption
            {
                get { return caption; }
                set { caption = value; }
            }
            [DataMember(EmitDefaultValue = false, Order = 6)]
            public string SystemDevice
            {
                get { return systemDevice; }
                set { systemDevice = value; }
            }
            [DataMember(EmitDefaultValue = false, Order = 7)]
            public string SystemDrive
            {
                get { return systemDrive; }
                set { systemDrive = value; }
            }
            [DataMember(EmitDefaultValue = false, Order = 8)]
            public string OSArchitecture
            {
                get { return oSArchitecture; }
                set { oSArchitecture = value; }
            }
            [DataMember(EmitDefaultValue = false, Order = 9)]
            public string SerialNumber
            {
                get { return serialNumber; }
                set { serialNumber = value; }
            }
            [DataMember(EmitDefaultValue = false, Order = 10)]
            public string WindowsDirectory
            {
                get { return windowsDirectory; }
                set { windowsDirectory = value; }
            }
            [DataMember(Order = 11)]
            public int CodeSet
            {
                get { return codeSet; }
                set { codeSet = value; }
            }
            [DataMember(Order = 12)]
            public int CountryCode
            {
                get { return countryCode; }
                set { countryCode = value; }
            }
            [DataMember(Order = 13)]
            public int Locale
            {
                get { return locale; }
                set { locale = value; }
            }
            [DataMember(Order = 14)]
            public int ServicePackMajorVersion
            {
                get { return _servicePackMajorVersion; }
                set { _servicePackMajorVersion = value; }
            }
            [DataMember(Order = 15)]
            public int ServicePackMinorVersion
            {
                get { return _servicePackMinorVersion; }
                set { _servicePackMinorVersion = value; }
            }
            [DataMember(Order = 16)]
            public string Error
            {
                get { return error; }
                set { error = value; }
            }
            [DataMember(Order = 17)]
            public string FullBuildNumber
            {
                get { return _fullbuildnumber; }
                set { _fullbuildnumber = value; }
            }
        }

        /// <summary>
        /// Null until get runs. Each get call replaces the list rather than appending to an earlier
        /// one.
        /// </summary>
        public List<OsInfoStruct> OsInfoList;
        /// <summary>
        /// Public and never reset, so on a reused instance it keeps true from an earlier call.
        /// </summary>
        public bool Result = false;

        /// <summary>
        /// Builds one record from the registry and appends it to OsInfoList, which get must already
        /// have created. Version and BootDevice are set to empty strings so they serialize as empty
        /// instead of being omitted, while SystemDevice, SystemDrive, OSArchitecture, CodeSet,
        /// CountryCode and both service pack numbers keep their defaults. Conversion failures here
        /// are not caught, so they propagate out of get.
        /// </summary>
        private void getByRegistry()
        {
            SysInfoRegistry registry = new SysInfoRegistry();
            // RegOpenKey returns null when the key cannot be opened, which the check below relies
            // on.
            RegistryKey rkWinNT = registry.RegOpenKey(0, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion");

            OsInfoStruct osInfo = new OsInfoStruct();

            // When the key is missing, every field read from it stays at its default, but the
            // record is still added below.
            if (rkWinNT != null)
            {
                object CurrentBuildNumber = rkWinNT.GetValue("CurrentBuildNumber");
                if (CurrentBuildNumber != null)
                {
                    // Convert.ToInt32 parses the stored text and throws on a non-numeric value;
                    // nothing here catches that.
                    osInfo.BuildNumber = Convert.ToInt32(CurrentBuildNumber);
                    osInfo.FullBuildNumber = CurrentBuildNumber.ToString();
                }

                object UBR = rkWinNT.GetValue("UBR");
                if (UBR != null)
                    osInfo.FullBuildNumber += "." + UBR.ToString();

                object objOperatingSystemBuildType = rkWinNT.GetValue("CurrentType");
                if (objOperatingSystemBuildType != null)
                    osInfo.BuildType = objOperatingSystemBuildType.ToString();
                osInfo.Version = "";
                osInfo.BootDevice = "";

                object objOperatingSystemCaption = rkWinNT.GetValue("ProductName");
                if (objOperatingSystemCaption != null)
                    osInfo.Caption = objOperatingSystemCaption.ToString();

                object objOperatingSystemSerialNumber = rkWinNT.GetValue("ProductId");
                if (objOperatingSystemSerialNumber != null)
                    osInfo.SerialNumber = objOperatingSystemSerialNumber.ToString();
                object objOperatingSystemWindowsDirectory = rkWinNT.GetValue("SystemRoot");
                if (objOperatingSystemWindowsDirectory != null)
                    osInfo.WindowsDirectory = objOperatingSystemWindowsDirectory.ToString();
                // The key is closed only on this path; the null path opened nothing.
                rkWinNT.Close();
            }


            RegistryKey rkLocale = registry.RegOpenKey(0, @"SYSTEM\ControlSet001\Control\Nls\Locale");

            if (rkLocale != null)
            {
                // An empty name reads the key's default value, which is parsed as hexadecimal:
                // "00000409" becomes 1033.
                object objLocale = rkLocale.GetValue("");
                if (objLocale != null)
                    osInfo.Locale = int.Parse(objLocale.ToString(), NumberStyles.HexNumber);

                rkLocale.Close();
            }
            // An empty Error marks the record as read without a recorded failure; the field is
            // always serialized.
            osInfo.Error = "";
            OsInfoList.Add(osInfo);
            Result = true;
        }

        /// <summary>
        /// Fills OsInfoList from management data when use_wmi is true, otherwise from the registry
        /// only. Exceptions raised by the registry fallback inside the catch block are not handled
        /// here and reach the caller.
        /// </summary>
        public void get(LogWriter log, bool use_wmi)
        {
            // Replaced before any query, so a failing call never leaves records from a previous
            // call.
            OsInfoList = new List<OsInfoStruct>();

            if (use_wmi)
            {
                try
                {
                    ManagementObjectSearcher moQueryCollection =
                        new ManagementObjectSearcher("select * from Win32_OperatingSystem");
                    // Every object returned becomes its own record, so the list holds as many
                    // entries as the query returns.
                    foreach (ManagementObject moQuery in moQueryCollection.Get())
                    {
                        OsInfoStruct result = new OsInfoStruct();

                        // Each numeric field has its own try so that one bad value is logged and
                        // left at 0 without losing the other fields of the record.
                        if (moQuery["BuildNumber"] != null)
                        {
                            try
                            {
                                result.BuildNumber = Convert.ToInt32(moQuery["BuildNumber"]);
                                result.FullBuildNumber = moQuery["BuildNumber"].ToString();
                            }
                            catch (Exception ex)
                            {
                                log.LogWrite(ex.Message);
                            }
                        }


                        // The management class supplies no UBR, so the registry is opened for
                        // every object to complete FullBuildNumber. An exception here is outside
                        // the inner try blocks and sends the whole call to the registry fallback.
                        var registry = new SysInfoRegistry();
                        var rkWinNT = registry.RegOpenKey(0, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion");

                        if (rkWinNT != null)
                        {
                            var UBR = rkWinNT.GetValue("UBR");
                            if (UBR != null)
                                result.FullBuildNumber += "." + UBR.ToString();

                            rkWinNT.Close();
                        }

                        if (moQuery["BuildType"] != null)
                            result.BuildType = moQuery["BuildType"].ToString();
                        if (moQuery["Version"] != null)
                            result.Version = moQuery["Version"].ToString();
                        if (moQuery["BootDevice"] != null)
                            result.BootDevice = moQuery["BootDevice"].ToString();
                        if (moQuery["Caption"] != null)
                            result.Caption = moQuery["Caption"].ToString();
                        if (moQuery["SystemDevice"] != null)
                            result.SystemDevice = moQuery["SystemDevice"].ToString();
                        if (moQuery["SystemDrive"] != null)
                            result.SystemDrive = moQuery["SystemDrive"].ToString();
                        if (moQuery["OSArchitecture"] != null)
                            result.OSArchitecture = moQuery["OSArchitecture"].ToString();
                        if (moQuery["SerialNumber"] != null)
                            result.SerialNumber = moQuery["SerialNumber"].ToString();
                        if (moQuery["WindowsDirectory"] != null)
                            result.WindowsDirectory = moQuery["WindowsDirectory"].ToString();
                        if (moQuery["CodeSet"] != null)
                        {
                            try
                            {
                                result.CodeSet = Convert.ToInt32(moQuery["CodeSet"]);
                            }
                            catch (Exception ex)
                            {
                                log.LogWrite(ex.Message);
                            }
                        }
                        if (moQuery["CountryCode"] != null)
                        {
                            try
                            {
                                result.CountryCode = Convert.ToInt32(moQuery["CountryCode"]);
                            }
                            catch (Exception ex)
                            {
                                log.LogWrite(ex.Message);
                            }
                        }
                        if (moQuery["Locale"] != null)
                        {
                            try
                            {
                                // Parsed as hexadecimal like the registry path so both sources
                                // produce the same number: "0409" becomes 1033.
                                result.Locale = int.Parse(moQuery["Locale"].ToString(), NumberStyles.HexNumber);
                            }
                            catch (Exception ex)
                            {
                                log.LogWrite(ex.Message);
                            }
                        }
                        if (moQuery["ServicePackMajorVersion"] != null)
                        {
                            try
                            {
                                result.ServicePackMajorVersion = Convert.ToInt32(moQuery["ServicePackMajorVersion"]);
                            }
                            catch (Exception ex)
                            {
                                log.LogWrite(ex.Message);
                            }
                        }
                        if (moQuery["ServicePackMinorVersion"] != null)
                        {
                            try
                            {
                                result.ServicePackMinorVersion = Convert.ToInt32(moQuery["ServicePackMinorVersion"]);
                            }
                            catch (Exception ex)
                            {
                                log.LogWrite(ex.Message);
                            }
                        }
                        // Set to empty even when some fields failed to convert; those failures
                        // appear only in the log.
                        result.Error = "";
                        OsInfoList.Add(result);
                    }
                    // Set only after the loop completes, and also when the query returned no
                    // objects and the list is empty.
                    Result = true;
                }
                catch (Exception e)
                {
                    // Logged before the fallback so the reason the registry path was taken is
                    // recorded.
                    log.LogWrite("Os Exception: " + e.Message);
                    // Appends to the same list, after any records the failed enumeration had
                    // already added.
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
