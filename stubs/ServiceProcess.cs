// Stand-in for Windows' service control manager (System.ServiceProcess), which Mono leaves
// unimplemented. The services are the Win32_Service instances of the WMI stand-in's repository.
using System.Collections.Generic;
using System.Management;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class ServiceController
    {
        public string ServiceName { get; private set; }
        public ServiceControllerStatus Status { get; private set; }

        /// <summary>
        /// Lists WMI's Win32_Service instances, with name and status only, where .NET asks the
        /// service control manager.
        /// </summary>
        public static ServiceController[] GetServices()
        {
            var services = new List<ServiceController>();
            foreach (ManagementObject service in new ManagementObjectSearcher("select * from Win32_Service").Get())
            {
                services.Add(new ServiceController
                {
                    ServiceName = (string)service["Name"],
                    Status = (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), ((string)service["State"]).Replace(" ", ""), true)
                });
            }
            return services.ToArray();
        }
    }
}
