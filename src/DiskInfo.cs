/*
 * Lists the physical disk drives that WMI's Win32_DiskDrive class reports, as data-contract
 * records. get does nothing when use_wmi is false, leaving DiskInfoList null and Result false, and
 * there is no registry fallback. Each drive's non-null string properties are copied. Size and
 * Partitions are converted in their own try blocks, so a bad value is logged and left at 0 while
 * the drive is still listed. Any other exception stops the scan, keeps drives already added and is
 * logged once with a prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.Serialization;

namespace galvozo
{
    class DiskInfo
    {
        /// <summary>
        /// Size and Partitions lack EmitDefaultValue=false, so they are always serialized, as 0
        /// when unread. Null strings are omitted.
        /// </summary>
        [DataContractAttribute]
        public struct DiskInfoStruct
        {
            private long size;
            private string model;
            private string serialnumber;
            private string caption;
            private string interfacetype;
            private string firmwarerevision;
            private string pnpdeviceid;
            private string deviceid;
            private int partitions;

            [DataMemberAttribute(Order = 1)]
            public long Size { get { return size; } set { size = value; } }
            [DataMemberAttribute(EmitDefaultValue = false, Order = 2)]
            public string Model { get { return model; } set { model = value; } }
            [DataMemberAttribute(EmitDefaultValue = false, Order = 3)]
            public string SerialNumber { get { return serialnumber; } set { serialnumber = value; } }
            [DataMemberAttribute(EmitDefaultValue = false, Order = 4)]
            public string Caption { get { return caption; } set { caption = value; } }
            [DataMemberAttribute(EmitDefaultValue = false, Order = 5)]
            public string InterfaceType { get { return interfacetype; } set { interfacetype = value; } }
            [DataMemberAttribute(EmitDefaultValue = false, Order = 6)]
            public string FirmwareRevision { get { return firmwarerevision; } set { firmwarerevision = value; } }
            [DataMemberAttribute(EmitDefaultValue = false, Order = 7)]
            public string PNPDeviceID { get { return pnpdeviceid; } set { pnpdeviceid = value; } }
            [DataMemberAttribute(EmitDefaultValue = false, Order = 8)]
            public string DeviceID { get { return deviceid; } set { deviceid = value; } }
            [DataMemberAttribute(Order = 9)]
            public int Partitions { get { return partitions; } set { partitions = value; } }
        }
        public List<DiskInfoStruct> DiskInfoList;
        public bool Result = false;
        private string error;

        /// <summary>
        /// Error message property.
        /// </summary>
        public string Error { get { return error; } set { error = value; } }

        /// <summary>
        /// Gets information about Disk Drives. Debug messages
        /// are outputted through the reference to the LogWriter instance.
        /// use_wmiparameter switches on/off using WMI.
        /// </summary>
        /// <param name="log">LogWriter instance.</param>
        /// <param name="use_wmi">Switches on/off using WMI.</param>
        public void get(LogWriter log, bool use_wmi)
        {
            if (!use_wmi)
                return;
            try
            {
                // Replaced before the query on every call with use_wmi true, so entries from an
                // earlier call are discarded.
                DiskInfoList = new List<DiskInfoStruct>();
                ManagementObjectSearcher myDiskInfoSearcher = new ManagementObjectSearcher("select * from Win32_DiskDrive");
                foreach (ManagementObject mo in myDiskInfoSearcher.Get())
                {
                    DiskInfoStruct dis = new DiskInfoStruct();
                    if (mo["Size"] != null)
                    {
                        try
                        {
                            // Convert.ToInt64 throws OverflowException for a value above
                            // 9223372036854775807. The error is logged and Size stays 0.
                            dis.Size = Convert.ToInt64(mo["Size"]);
                        }
                        catch (Exception e)
                        {
                            log.LogWrite(e.Message);
                        }
                    }
                    if (mo["Model"] != null)
                        dis.Model = mo["Model"].ToString();
                    if (mo["SerialNumber"] != null)
                        dis.SerialNumber = mo["SerialNumber"].ToString();
                    if (mo["Caption"] != null)
                        dis.Caption = mo["Caption"].ToString();
                    if (mo["InterfaceType"] != null)
                        dis.InterfaceType = mo["InterfaceType"].ToString();
                    if (mo["FirmwareRevision"] != null)
                        dis.FirmwareRevision = mo["FirmwareRevision"].ToString();
                    if (mo["PNPDeviceID"] != null)
                        dis.PNPDeviceID = mo["PNPDeviceID"].ToString();
                    if (mo["DeviceID"] != null)
                        dis.DeviceID = mo["DeviceID"].ToString();
                    if (mo["Partitions"] != null)
                    {
                        try
                        {
                            // Converted the same way as Size. A failure leaves 0, which can't be
                            // told apart from a drive reported as having no partitions.
                            dis.Partitions = Convert.ToInt32(mo["Partitions"]);
                        }
                        catch (Exception e)
                        {
                            log.LogWrite(e.Message);
                        }
                    }
                    DiskInfoList.Add(dis);
                }
                // Set only once every drive has been enumerated. It is never cleared, so a true
                // from an earlier call survives a later failing one.
                Result = true;
            }
            catch (Exception e)
            {
                log.LogWrite("Disk Exception: " + e.Message);
            }
        }
    }
}
