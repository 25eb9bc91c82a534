/*
 * Collects host name, domain, time zone offset and physical memory into a list of serializable
 * records. When WMI is allowed, the data comes from Win32_ComputerSystem; otherwise it comes from
 * the TCP/IP parameters registry key. Call get first: it recreates MachineInfoList and sets Result
 * to true on success. If the WMI path throws, the error is logged and the registry path runs
 * instead. Records added before the failure stay in the list, ahead of the registry record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Management;
using System.Runtime.Serialization;
using Microsoft.Win32;

namespace galvozo
{
	class MachineInfo
	{
		public List<MachineInfoStruct> MachineInfoList;
		public bool Result = false;

		/// <summary>
		/// Members marked EmitDefaultValue = false are left out of serialized output when null.
		/// CurrentTimeZone, Error and TotalPhysicalMemory are always written.
		/// </summary>
		[DataContract]
		public struct MachineInfoStruct
		{
			[DataMember (Order = 1, EmitDefaultValue = false)]
			public string DNSHostName { get; set; }
			[DataMember (Order = 2, EmitDefaultValue = false)]
			public string Domain { get; set; }
			[DataMember (Order = 3, EmitDefaultValue = false)]
			public string Name { get; set; }
			/// <summary>
			/// This is the offset in minutes from UTC as WMI reports it. The registry path leaves
			/// it at 0.
			/// </summary>
			[DataMember (Order = 4)]
			public int CurrentTimeZone { get; set; }
			[DataMember (Order = 5)]
			public string Error { get; set; }
			[DataMember (Order = 6)]
			public UInt64 TotalPhysicalMemory { get; set; }
		}
		
		/// <summary>
		/// Fallback reader that builds one record from the Hostname and Domain values of the TCP/IP
		/// parameters key. If RegOpenKey returns null, nothing is added and Result is left as it
		/// was.
		/// </summary>
		private void getByRegistry()
		{
			SysInfoRegistry sr = new SysInfoRegistry();
			RegistryKey regKey = sr.RegOpenKey(0, @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters");
			if (regKey != null)
			{
				MachineInfoStruct machineInfo = new MachineInfoStruct();
				object regValue = regKey.GetValue("Hostname");
                                if (regValue != null)
                                    machineInfo.Name = regValue.ToString();
                                regValue = regKey.GetValue("Domain");
                                if (regValue != null)
                                    machineInfo.Domain = regValue.ToString();
                                // Fields the registry does not supply are set to empty or zero.
                                // TotalPhysicalMemory keeps the struct default of 0.
                                machineInfo.DNSHostName="";
                                machineInfo.CurrentTimeZone=0;
				machineInfo.Error = "";
				regKey.Close();
				MachineInfoList.Add(machineInfo);
				Result = true;
			}
		}

		public void get(LogWriter log, bool use_wmi)
		{
			// Recreated on every call, so repeated calls do not pile up entries.
			MachineInfoList = new List<MachineInfoStruct>();
			if (use_wmi)
			{
					
				try
				{
					ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_ComputerSystem");
					foreach (ManagementObject managementObject in searcher.Get())
					{
						MachineInfoStruct machineInfo = new MachineInfoStruct();
                                                if (managementObject["DNSHostName"] != null)
                                                    machineInfo.DNSHostName = managementObject["DNSHostName"].ToString();
                                                if (managementObject["Domain"] != null)
                                                    machineInfo.Domain = managementObject["Domain"].ToString();
                                                if (managementObject["Name"] != null)
                                                    machineInfo.Name = managementObject["Name"].ToString();
                                                // A value that cannot be converted is logged and the
                                                // field keeps its default of 0. One bad property
                                                // does not drop the record.
                                                if (managementObject["CurrentTimeZone"] != null)
                                                {
	                                                try
	                                                {
		                                                machineInfo.CurrentTimeZone=Convert.ToInt32(managementObject["CurrentTimeZone"]);
	                                                }
	                                                catch (Exception ex)
	                                                {
		                                                log.LogWrite(ex.Message);
	                                                }
                                                }
						if (managementObject["TotalPhysicalMemory"] != null)
						{
							try 
							{
								machineInfo.TotalPhysicalMemory=Convert.ToUInt64(managementObject["TotalPhysicalMemory"]);
							}
							catch (Exception ex)
							{
								log.LogWrite(ex.Message);
							}
						}
						machineInfo.Error = "";
						MachineInfoList.Add(machineInfo);
					}
					// Set only after every instance is read. A query with no results still counts
					// as success, with an empty list.
					Result = true;
				}
				catch (Exception ex)
				{
					// Any WMI failure, including the query itself throwing, falls back to the
					// registry path.
					log.LogWrite("Machine Exception: " + ex.Message);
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
