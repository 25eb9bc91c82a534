/*
 * Gathers adapter hardware details from WMI's Win32_NetworkAdapter and IP, DHCP, DNS and WINS
 * settings from Win32_NetworkAdapterConfiguration, reading each property only when it is non-null.
 * Both result sets go into one NetInfoStruct, stored as the only element of NetInfoList. The two
 * lists are not joined, but both entry types carry InterfaceIndex. When use_wmi is false nothing
 * is collected, and NetInfoList and Result keep their prior values. An exception that escapes the
 * per-property catches aborts the whole collection; it is logged and leaves NetInfoList and Result
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Management;
using System.Runtime.Serialization;

namespace galvozo
{
	class NetInfo
	{
	        private string _Error;

		/// <summary>
		/// Null until a get call succeeds; after that it holds exactly one NetInfoStruct.
		/// </summary>
		public List<NetInfoStruct> NetInfoList;
		public bool Result = false;

		public string Error
		{
			get { return _Error; }
			set { _Error = value; }
		}

		/// <summary>
		/// One record per configuration instance. Each list member is created only when WMI reports
		/// that property, so it stays null when the value is absent.
		/// </summary>
		public struct NetworkStruct
		{
			public List<string> IPAddress { get; set; }
			public List<string> IPSubnet { get; set; }
			public bool IPEnabled { get; set; }
			public string DHCPServer { get; set; }
			public bool DHCPEnabled { get; set; }
			public string DHCPLeaseExpires { get; set; }
			public string DHCPLeaseObtained { get; set; }
			public string DNSDomain { get; set; }
			public List<string> DNSDomainSuffixSearchOrder { get; set; }
			public bool DNSEnabledForWINSResolution { get; set; }
			public string DNSHostName { get; set; }
			public List<string> DNSServerSearchOrder { get; set; }
			public string WINSPrimaryServer { get; set; }
			public string WINSSecondaryServer { get; set; }
			public string Description { get; set; }
			public string Caption { get; set; }
			public string MACAddress { get; set; }
			public int InterfaceIndex { get; set; }
		}

		/// <summary>
		/// Per-adapter record. EmitDefaultValue = false drops null strings from serialized output,
		/// while Availability and InterfaceIndex are always written, as 0 when absent.
		/// </summary>
		[DataContract]
		public struct NicStruct
		{
			[DataMember (Order = 1, EmitDefaultValue = false)]
			public string AdapterType { get; set; }
			[DataMember (Order = 2, EmitDefaultValue = false)]
			public string Caption { get; set; }
			[DataMember (Order = 3, EmitDefaultValue = false)]
			public string Description { get; set; }
			[DataMember (Order = 4, EmitDefaultValue = false)]
			public string MACAddress { get; set; }
			[DataMember (Order = 5, EmitDefaultValue = false)]
			public string Manufacturer { get; set; }
			[DataMember (Order = 6)]
			public int Availability { get; set; }
			[DataMember (Order = 7)]
			public int InterfaceIndex { get; set; }
			[DataMember (Order = 8, EmitDefaultValue = false)]
			public string PNPDeviceID { get; set; }
		}

		/// <summary>
		/// Groups the adapter list and the configuration list from one get call. They are filled
		/// independently and may differ in length and order.
		/// </summary>
		public struct NetInfoStruct
		{
			public List<NicStruct> Nic;
			public List<NetworkStruct> Network;
		}

		public void get(LogWriter log, bool use_wmi)
		{
			if (use_wmi)
			{
				try
				{
					// Both lists are created up front, so each stays empty rather than null when
					// its query returns no instances.
					NetInfoStruct ns=new NetInfoStruct();
					ns.Nic = new List<NicStruct>();
					ns.Network = new List<NetworkStruct>();

					ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_NetworkAdapter");
					foreach (ManagementObject managementObject in searcher.Get())
					{
						NicStruct nicStruct = new NicStruct();
						if (managementObject["AdapterType"] != null)
						    nicStruct.AdapterType = managementObject["AdapterType"].ToString();
						if (managementObject["Caption"] != null)
						    nicStruct.Caption = managementObject["Caption"].ToString();
						if (managementObject["Description"] != null)
						    nicStruct.Description = managementObject["Description"].ToString();
						if (managementObject["MACAddress"] != null)
						    nicStruct.MACAddress = managementObject["MACAddress"].ToString();
						if (managementObject["Manufacturer"] != null)
						    nicStruct.Manufacturer = managementObject["Manufacturer"].ToString();
						// A missing Availability or InterfaceIndex is set to 0 explicitly. A
						// failed conversion is logged and also leaves 0, the struct default.
						if (managementObject["Availability"] != null)
						{
							try
							{
								nicStruct.Availability = Convert.ToInt32(managementObject["Availability"]);
							}
							catch (Exception ex)
							{
								log.LogWrite(ex.Message);
							}
						}
						else
						    nicStruct.Availability = 0;
							
						if (managementObject["InterfaceIndex"] != null)
						{
							try
							{
								nicStruct.InterfaceIndex = Convert.ToInt32(managementObject["InterfaceIndex"]);
							}
							catch (Exception ex)
							{
								log.LogWrite(ex.Message);
							}
						}
						else
						    nicStruct.InterfaceIndex = 0;
						if (managementObject["PNPDeviceID"] != null)
						    nicStruct.PNPDeviceID = managementObject["PNPDeviceID"].ToString();
						ns.Nic.Add(nicStruct);
					}

					ManagementObjectSearcher searcher2 = new ManagementObjectSearcher("select * from Win32_NetworkAdapterConfiguration");
					foreach (ManagementObject managementObject in searcher2.Get())
					{
						NetworkStruct network=new NetworkStruct();
						if (managementObject["IPAddress"] != null)
						{
							// The cast expects WMI to return a string array. Any other type throws
							// InvalidCastException, which no per-property catch handles, so it
							// ends the whole collection in the outer catch.
							string[] ips=(string[]) managementObject["IPAddress"];
							// Copies element by element in order; for example, an array of 2
							// addresses yields a list of 2 entries.
							network.IPAddress = new List<string>();
							for (int i=0; i < ips.Length; i++)
								network.IPAddress.Add(ips[i]);
						}
						
						if (managementObject["IPSubnet"] != null)
						{
							string[] subs=(string[]) managementObject["IPSubnet"];
							network.IPSubnet = new List<string>();
							for (int i=0; i < subs.Length; i++)
								network.IPSubnet.Add(subs[i]);
						}

						// A failed conversion is logged and the field keeps false. So false can
						// mean either disabled or unreadable, and the same holds for the other
						// flags below.
						if (managementObject["IPEnabled"] != null)
						{
                                                	try
                                                	{
								network.IPEnabled=Convert.ToBoolean(managementObject["IPEnabled"]);
							}
							catch (Exception ex)
							{
								log.LogWrite(ex.Message);
							}
						}
						if (managementObject["DHCPServer"] != null)
						    network.DHCPServer = managementObject["DHCPServer"].ToString();
						if (managementObject["DHCPEnabled"]!= null)
						{
                                                	try
                                                	{
								network.DHCPEnabled=Convert.ToBoolean(managementObject["DHCPEnabled"]);
							}
							catch (Exception ex)
							{
								log.LogWrite(ex.Message);
							}
						}
						// Lease times are kept as the strings WMI returns, not parsed into
						// DateTime.
						if (managementObject["DHCPLeaseExpires"] != null)
						    network.DHCPLeaseExpires = managementObject["DHCPLeaseExpires"].ToString();
						if (managementObject["DHCPLeaseObtained"] != null)
						    network.DHCPLeaseObtained = managementObject["DHCPLeaseObtained"].ToString();
						if (managementObject["DNSDomain"] != null)
						    network.DNSDomain = managementObject["DNSDomain"].ToString();
						if (managementObject["DNSDomainSuffixSearchOrder"] != null)
						{
							string[] domains=(string[]) managementObject["DNSDomainSuffixSearchOrder"];
							network.DNSDomainSuffixSearchOrder = new List<string>();
							for (int i=0; i < domains.Length; i++)
								network.DNSDomainSuffixSearchOrder.Add(domains[i]);
						}
						if (managementObject["DNSEnabledForWINSResolution"] != null)
						{
                                                	try
                                                	{
								network.DNSEnabledForWINSResolution=Convert.ToBoolean(managementObject["DNSEnabledForWINSResolution"]);
							}
							catch (Exception ex)
							{
								log.LogWrite(ex.Message);
							}
						}
						if (managementObject["DNSHostName"] != null)
						    network.DNSHostName = managementObject["DNSHostName"].ToString();
						if (managementObject["DNSServerSearchOrder"] != null)
						{
							string[] servers=(string[]) managementObject["DNSServerSearchOrder"];
							network.DNSServerSearchOrder = new List<string>();
							for (int i=0; i < servers.Length; i++)
								network.DNSServerSearchOrder.Add(servers[i]);
						}
						else
							network.DNSServerSearchOrder = null;
						if (managementObject["WINSPrimaryServer"] != null)
						    network.WINSPrimaryServer = managementObject["WINSPrimaryServer"].ToString();
						if (managementObject["WINSSecondaryServer"] != null)
						    network.WINSSecondaryServer = managementObject["WINSSecondaryServer"].ToString();
						if (managementObject["Description"] != null)
						    network.Description = managementObject["Description"].ToString();
						if (managementObject["Caption"] != null)
						    network.Caption = managementObject["Caption"].ToString();
						if (managementObject["MACAddress"] != null)
						    network.MACAddress = managementObject["MACAddress"].ToString();
						// Unlike the adapter loop, there is no else branch here; a missing value
						// leaves 0 from the struct default.
						if (managementObject["InterfaceIndex"] != null)
						{
							try
							{
								network.InterfaceIndex = Convert.ToInt32(managementObject["InterfaceIndex"]);
							}
							catch (Exception ex)
							{
								log.LogWrite(ex.Message);
							}
						}
						ns.Network.Add(network);
					}
					// Assigned only after both queries finish, so a failure in either one leaves
					// no partial data in NetInfoList.
					NetInfoList = new List<NetInfoStruct>();
					NetInfoList.Add(ns);
					Result = true;
				}
				catch (Exception ex)
				{
					// Logged and swallowed, with no registry fallback, unlike MachineInfo. On a
					// first call Result stays false.
					log.LogWrite("Net Exception: " + ex.Message);
				}
			}
		}
	}
}
