using System;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

namespace galvozo
{
    class PerfMem
    {
        public struct PerfMemStruct
        {
            public string Name;
            public long Timestamp_Sys100NS;
            public long AvailableBytes;
            public long PoolNonpagedBytes;
            public long PoolPagedBytes;
            public long PoolPagedResidentBytes;
            public long CommittedBytes;
            public long CommitLimit;
            public long CacheBytes;
            public long PageFaultsPersec;
            public long PageReadsPersec;
            public long CacheFaultsPersec;
            public long TransitionFaultsPersec;
            public long WriteCopiesPersec;
        }

        public PerfMemStruct PerfMemStr;

        public void get(LogWriter log)
        {
            try
            {
                PerfMemStr = new PerfMemStruct();

                ManagementObjectSearcher results = new
                    ManagementObjectSearcher("select * from Win32_PerfRawData_PerfOS_Memory");
                ManagementObjectCollection.ManagementObjectEnumerator it = results.Get().GetEnumerator();
                while (it.MoveNext())
                {
                    ManagementObject job = (ManagementObject)it.Current;
                    if (job["Name"] != null)
                        PerfMemStr.Name = job["Name"].ToString();
                    try
                    {
                        PerfMemStr.Timestamp_Sys100NS = Convert.ToInt64(job["Timestamp_Sys100NS"]);
                    }
                    catch (Exception e) { log.LogWrite(e.Message); }
                    try
                    {
                        PerfMemStr.AvailableBytes = Convert.ToInt64(job["AvailableBytes"]);
                    }
                    catch (Exception e) { log.LogWrite(e.Message); }
                    try
                    {
                        PerfMemStr.PoolNonpagedBytes = Convert.ToInt64(job["PoolNonpagedBytes"]);
                    }
                    catch (Exception e) { log.LogWrite(e.Message); }
                    try
                    {
                        PerfMemStr.PoolPagedBytes = Convert.ToInt64(job["PoolPagedBytes"]);
                    }
                    catch (Exception e) { log.LogWrite(e.Message); }
                    try
                    {
                        PerfMemStr.PoolPagedResidentBytes = Convert.ToInt64(job["PoolPagedResidentBytes"]);
                    }
                    catch (Exception e) { log.LogWrite(e.Message); }
                    try
                    {
                        PerfMemStr.CommittedBytes = Convert.ToInt64(job["CommittedBytes"]);
                    }
                    catch (Exception e) { log.LogWrite(e.Message); }
                    try
                    {
                        PerfMemStr.CommitLimit = Convert.ToInt64(job["CommitLimit"]);
                    }
                    catch (Exception e) { log.LogWrite(e.Message); }
                    try
                    {
                        PerfMemStr.CacheBytes = Convert.ToInt64(job["CacheBytes"]);
                    }
                    catch (Exception e) { log.LogWrite(e.Message); }
                    try
                    {
                        PerfMemStr.PageFaultsPersec = Convert.ToInt64(job["PageFaultsPersec"]);
                    }
                    catch (Exception e) { log.LogWrite(e.Message); }
                    try
                    {
                        PerfMemStr.PageReadsPersec = Convert.ToInt64(job["PageReadsPersec"]);
                    }
                    catch (Exception e) { log.LogWrite(e.Message); }
                    try
                    {
                        PerfMemStr.CacheFaultsPersec = Convert.ToInt64(job["CacheFaultsPersec"]);
                    }
                    catch (Exception e) { log.LogWrite(e.Message); }
                    try
                    {
                        PerfMemStr.TransitionFaultsPersec = Convert.ToInt64(job["TransitionFaultsPersec"]);
                    }
                    catch (Exception e) { log.LogWrite(e.Message); }
                    try
                    {
                        PerfMemStr.WriteCopiesPersec = Convert.ToInt64(job["WriteCopiesPersec"]);
                    }
                    catch (Exception e) { log.LogWrite(e.Message); }
                }
            }
            catch (Exception e)
            {
                log.LogWrite("PerfMem Exception: " + e.Message);
            }
        }
    }
}
