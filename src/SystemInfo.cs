/*
 * Entry point of the program. It checks the state of the Winmgmt service (WMI), runs each
 * collector in turn with that decision, and passes all their results to a single Serialize call.
 * use_wmi starts true and is cleared only when the service is found paused, pausing or stopped, or
 * is not found at all. If listing services throws, WMI is assumed to be available. Progress and
 * failures go to the log, which is initialized before any collector runs.
 */
using System;
using System.ServiceProcess;

namespace galvozo
{
	class SystemInfo
	{
		static bool use_wmi=true;

		static void Main(string[] args)
		{
			bool Winmgmt_found=false;

			LogWriter log = new LogWriter();
			log.Init();
			log.LogWrite("Enter");
			JsonSerialize js = new JsonSerialize();
			try
			{
				ServiceController[] services = ServiceController.GetServices();
				foreach (ServiceController service in services)
				{
					if (service.ServiceName == "Winmgmt")
					{
						// Only Paused, PausePending and Stopped disable WMI; states such as
						// StartPending or StopPending leave it enabled.
						if ((service.Status == ServiceControllerStatus.Paused) ||
							(service.Status == ServiceControllerStatus.PausePending) )
						{
							log.LogWrite("Winmgmt is paused");
							use_wmi = false;
						}
						else
						{
							if (service.Status == ServiceControllerStatus.Stopped)
							{
								log.LogWrite("Winmgmt is stopped");
								use_wmi = false;
							}
						}
						// The first match ends the scan, and this flag separates a missing service
						// from one that was checked.
						Winmgmt_found=true;
						break;
					}

				}
				if (Winmgmt_found == false)
				{
					log.LogWrite("Winmgmt not found");
					use_wmi=false;
				}
			}
			catch (Exception ex)
			{
				log.LogWrite("Assuming wmi is present... " + String.Format("Exception: {0}.", ex.Message));
			}

			BiosInfo biosinfo = new BiosInfo();
			biosinfo.get(log, use_wmi);
	
			MachineInfo machineinfo = new MachineInfo();
			machineinfo.get(log, use_wmi);

			OsInfo osinfo = new OsInfo();
			osinfo.get(log, use_wmi);

			CpuInfo cpuinfo = new CpuInfo();
			cpuinfo.get(log, use_wmi);

			NetInfo netinfo = new NetInfo();
			netinfo.get(log, use_wmi);

			DiskInfo diskinfo = new DiskInfo();
			diskinfo.get(log, use_wmi);

			AccountInfo accountinfo = new AccountInfo();
			accountinfo.get(log, use_wmi);

                        InstalledProductInfo productinfo = new InstalledProductInfo();
                        productinfo.get(log);

                        PerfInfo perfinfo = new PerfInfo();
                        perfinfo.get(log);

                        // These calls receive use_wmi and pick their own path. Disk usage is
                        // requested only with WMI; otherwise an empty PerfDiskUsage is serialized.
                        PerfMemUsage memusage = perfinfo.getPerfMem(log, use_wmi);
                        PerfProcessUsage processusage = perfinfo.getPerfProcess(log, use_wmi);
                        PerfDiskUsage diskusage = use_wmi ? perfinfo.getPerfDisk(log) : new PerfDiskUsage();

                        VolumesInfo volumesinfo = new VolumesInfo();
                        volumesinfo.get(log);


			// Guarded so that a serialization error is logged and the final Done entry is still
			// written.
			try
			{
                js.Serialize(biosinfo, machineinfo, osinfo, cpuinfo, netinfo, diskinfo, accountinfo, productinfo, perfinfo, memusage, processusage, diskusage, volumesinfo);

                        }
                        catch (Exception ex)
			{
                                log.LogWrite("Main Exception: " + ex.Message);
			}
			log.LogWrite("Done");
		}
	}
}
