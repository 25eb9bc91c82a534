/*
 * Builds processor records: one per Win32_Processor object when WMI is used, otherwise a single
 * record from the registry. get first creates a fresh CpuInfoList, then walks the WMI results or
 * calls getByRegistry. An exception outside the per-field guards also falls back to getByRegistry,
 * which appends to whatever the loop already added. Each WMI property is read in its own try
 * block, so one unreadable or unconvertible value is logged and affects only that field. Result is
 * set to true when either path finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.Serialization;

namespace galvozo
{
    /// <summary>
    /// Returns CPU information about the operating system.
    /// </summary>
    class CpuInfo
    {
        /// <summary>
        /// Data-contract record. Null strings are omitted when serialized, but the six int members
        /// have no EmitDefaultValue=false, so an unread value still appears as 0.
        /// </summary>
        [DataContractAttribute]
        public struct CpuInfoStruct
        {
            private string description;
            private string name;
            private string deviceid;
            private string status;
            private int addressWidth;
            private int architecture;
            private int numberOfCores;
            private int numberOfLogicalProcessors;
            private int maxClockSpeed;
            private int threadcount;

            [DataMemberAttribute(EmitDefaultValue=false, Order=1)]
            public string Description { get { return description; } set { description = value; } }
            [DataMemberAttribute(EmitDefaultValue = false, Order = 2)]
            public string Name { get { return name; } set { name = value; } }
            [DataMemberAttribute(EmitDefaultValue = false, Order = 3)]
            public string DeviceID { get { return deviceid; } set { deviceid = value; } }
            [DataMemberAttribute(EmitDefaultValue = false, Order = 4)]
            public string Status { get { return status; } set { status = value; } }
            [DataMemberAttribute(Order = 5)]
            public int AddressWidth { get { return addressWidth; } set { addressWidth = value; } }
            [DataMemberAttribute(Order = 6)]
            public int Architecture { get { return architecture; } set { architecture = value; } }
            [DataMemberAttribute(Order = 7)]
            public int NumberOfCores { get { return numberOfCores; } set { numberOfCores = value; } }
            [DataMemberAttribute(Order = 8)]
            public int NumberOfLogicalProcessors { get { return numberOfLogicalProcessors; } set { numberOfLogicalProcessors = value; } }
            [DataMemberAttribute(Order = 9)]
            public int MaxClockSpeed { get { return maxClockSpeed; } set { maxClockSpeed = value; } }
            [DataMemberAttribute(Order = 10)]
            public int ThreadCount { get { return threadcount; } set { threadcount = value; } }
        }

        /// <summary>
        /// Recreated on every get call. getByRegistry adds to this list without creating it, so it
        /// must only run after get has created it.
        /// </summary>
        public List<CpuInfoStruct> CpuInfoList;
        public bool Result = false;
        private string error;

        /// <summary>
        /// Error message property.
        /// </summary>
        public string Error { get { return error; } set { error = value; } }

        /// <summary>
        /// Reads only the key for processor 0, so it yields at most one entry however many
        /// processors exist. Identifier becomes Description and ProcessorNameString becomes Name,
        /// while DeviceID, Status and every count stay at their defaults. If the key can't be
        /// opened, nothing is added and Result is unchanged.
        /// </summary>
        private void getByRegistry()
        {
            SysInfoRegistry registry = new SysInfoRegistry();
            Microsoft.Win32.RegistryKey subKey = registry.RegOpenKey(0, "HARDWARE\\DESCRIPTION\\System\\CentralProcessor\\0");
            if (subKey != null)
            {
                CpuInfoStruct cis = new CpuInfoStruct();
                Object o = subKey.GetValue("Identifier");
                if (o != null)
                    cis.Description = o.ToString();
                o = subKey.GetValue("ProcessorNameString");
                if (o != null)
                    cis.Name = o.ToString();
                CpuInfoList.Add(cis);
                subKey.Close();
                Result = true;
            }
        }

        /// <summary>
        /// Gets CPU information. Debug messages
        /// are outputted through the reference to the LogWriter instance.
        /// use_wmiparameter switches on/off using WMI.
        /// </summary>
        /// <param name="log">LogWriter instance.</param>
        /// <param name="use_wmi">Switches on/off using WMI.</param>
        public void get(LogWriter log, bool use_wmi)
        {
            // Created before branching, so the WMI loop and the registry fallback both add to a
            // fresh list rather than to results from a previous call.
            CpuInfoList = new List<CpuInfoStruct>();
            if (use_wmi)
            {
                try
                {
                    ManagementObjectSearcher myCpuInfoSearcher = new ManagementObjectSearcher("select * from Win32_Processor");
                    foreach (ManagementObject mo in myCpuInfoSearcher.Get())
                    {
                        // A new struct is made for each processor, so no value read for one
                        // processor carries into the next record.
                        CpuInfoStruct cis = new CpuInfoStruct();
                        // Reading the property and calling ToString are guarded together per
                        // field. An exception here loses only Description, and processing
                        // continues with Name.
                        try
                        {
                            if (mo["Description"] != null)
                                cis.Description = mo["Description"].ToString();
                        }
                        catch (Exception e)
                        {
                            log.LogWrite(e.Message);
                        }
                        try
                        {
                            if (mo["Name"] != null)
                                cis.Name = mo["Name"].ToString();
                        }
                        catch (Exception e)
                        {
                            log.LogWrite(e.Message);
                        }

                        try
                        {
                            if (mo["DeviceID"] != null)
                                cis.DeviceID = mo["DeviceID"].ToString();
                        }
                        catch (Exception e)
                        {
                            log.LogWrite(e.Message);
                        }

                        try
                        {
                            if (mo["Status"] != null)
                                cis.Status = mo["Status"].ToString();
                        }
                        catch (Exception e)
                        {
                            log.LogWrite(e.Message);
                        }
                        try
                        {
                            // The outer try covers reading the property and the inner try covers
                            // the Convert.ToInt32 call. Either failure logs just the exception
                            // message without a prefix and leaves AddressWidth at 0.
                            if (mo["AddressWidth"] != null)
                            {
                                try
                                {
                                    cis.AddressWidth = Convert.ToInt32(mo["AddressWidth"]);
                                }
                                catch (Exception e)
                                {
                                    log.LogWrite(e.Message);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            log.LogWrite(e.Message);
                        }
                        try
                        {
                            if (mo["Architecture"] != null)
                            {
                                try
                                {
                                    // Architecture is stored as the raw integer WMI reports; no
                                    // mapping to a name happens here.
                                    cis.Architecture = Convert.ToInt32(mo["Architecture"]);
                                }
                                catch (Exception e)
                                {
                                    log.LogWrite(e.Message);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            log.LogWrite(e.Message);
                        }

                        try
                        {
                            if (mo["NumberOfCores"] != null)
                            {
                                try
                                {
                                    // Convert.ToInt32 throws OverflowException when the value
                                    // exceeds 2147483647. The error is logged, NumberOfCores keeps
                                    // 0, and the record is still added.
                                    cis.NumberOfCores = Convert.ToInt32(mo["NumberOfCores"]);
                                }
                                catch (Exception e)
                                {
                                    log.LogWrite(e.Message);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            log.LogWrite(e.Message);
                        }

                        try
                        {
                            if (mo["NumberOfLogicalProcessors"] != null)
                            {
                                try
                                {
                                    // A missing property leaves 0 without logging, while a failed
                                    // conversion logs and also leaves 0. A 0 alone therefore
                                    // doesn't tell which of the two happened.
                                    cis.NumberOfLogicalProcessors = Convert.ToInt32(mo["NumberOfLogicalProcessors"]);
                                }
                                catch (Exception e)
                                {
                                    log.LogWrite(e.Message);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            log.LogWrite(e.Message);
                        }

                        try
                        {
                            if (mo["MaxClockSpeed"] != null)
                            {
                                try
                                {
                                    // MaxClockSpeed keeps the number exactly as WMI reports it,
                                    // with no unit conversion.
                                    cis.MaxClockSpeed = Convert.ToInt32(mo["MaxClockSpeed"]);
                                }
                                catch (Exception e)
                                {
                                    log.LogWrite(e.Message);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            log.LogWrite(e.Message);
                        }
                        try
                        {
                            if (mo["ThreadCount"] != null)
                            {
                                try
                                {
                                    cis.ThreadCount = Convert.ToInt32(mo["ThreadCount"]);
                                }
                                catch (Exception e)
                                {
                                    log.LogWrite(e.Message);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            log.LogWrite(e.Message);
                        }
                        // Added after all ten fields have been tried, whatever their individual
                        // outcomes.
                        CpuInfoList.Add(cis);
                    }
                    // Reached only if the query and the whole enumeration complete. The per-field
                    // failures caught above don't prevent it.
                    Result = true;
                }
                catch (Exception e)
                {
                    // Handles a failure of the query itself or of the enumeration. It logs with a
                    // prefix, then the registry path adds its single entry after any records
                    // already in the list.
                    log.LogWrite("CPUInfo Exception: " + e.Message);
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
