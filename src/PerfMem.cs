/*
 * Reads one snapshot of the operating system's raw memory counters through WMI into PerfMemStruct.
 * get replaces PerfMemStr, then copies each property from the query result. Every property is
 * converted in its own try block, so one property that is missing or cannot be converted only logs
 * a message and leaves that field at 0. PerfMemUsage compares two such snapshots taken at
 * different times.
 */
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
        /// <summary>
        /// Raw counter values. The Persec fields hold cumulative counts rather than rates, and
        /// Timestamp_Sys100NS is used to turn differences between them into rates.
        /// </summary>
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

        /// <summary>
        /// Replaced with a fresh struct at the start of every get, so values from an earlier call
        /// never remain.
        /// </summary>
        public PerfMemStruct PerfMemStr;

        public void get(LogWriter log)
        {
            try
            {
                PerfMemStr = new PerfMemStruct();

                // The class holds raw values straight from the counters, not values already turned
                // into rates.
                ManagementObjectSearcher searcher = new
                    ManagementObjectSearcher("select * from Win32_PerfRawData_PerfOS_Memory");
                ManagementObjectCollection.ManagementObjectEnumerator it = searcher.Get().GetEnumerator();
                // If the query returns more than one object, each pass overwrites the fields, so
                // the last object's values remain.
                while (it.MoveNext())
                {
                    ManagementObject queryObj = (ManagementObject)it.Current;
                    if (queryObj["Name"] != null)
                        PerfMemStr.Name = queryObj["Name"].ToString();
                    // Convert.ToInt64 gives 0 for a null property. A value that cannot be
                    // converted throws, and that exception is logged here without stopping the
                    // other fields.
                    try
                    {
                        PerfMemStr.Timestamp_Sys100NS = Convert.ToInt64(queryObj["Timestamp_Sys100NS"]);
                    }
                    catch (Exception e) { log.LogWrite(e.Message); }
                    try
                    {
                        PerfMemStr.AvailableBytes = Convert.ToInt64(queryObj["AvailableBytes"]);
                    }
                    catch (Exception e) { log.LogWrite(e.Message); }
                    try
                    {
                        PerfMemStr.PoolNonpagedBytes = Convert.ToInt64(queryObj["PoolNonpagedBytes"]);
                    }
                    catch (Exception e) { log.LogWrite(e.Message); }
                    try
                    {
                        PerfMemStr.PoolPagedBytes = Convert.ToInt64(queryObj["PoolPagedBytes"]);
                    }
                    catch (Exception e) { log.LogWrite(e.Message); }
                    try
                    {
                        PerfMemStr.PoolPagedResidentBytes = Convert.ToInt64(queryObj["PoolPagedResidentBytes"]);
                    }
                    catch (Exception e) { log.LogWrite(e.Message); }
                    try
                    {
                        PerfMemStr.CommittedBytes = Convert.ToInt64(queryObj["CommittedBytes"]);
                    }
                    catch (Exception e) { log.LogWrite(e.Message); }
                    try
                    {
                        PerfMemStr.CommitLimit = Convert.ToInt64(queryObj["CommitLimit"]);
                    }
                    catch (Exception e) { log.LogWrite(e.Message); }
                    try
                    {
                        PerfMemStr.CacheBytes = Convert.ToInt64(queryObj["CacheBytes"]);
                    }
                    catch (Exception e) { log.LogWrite(e.Message); }
                    try
                    {
                        PerfMemStr.PageFaultsPersec = Convert.ToInt64(queryObj["PageFaultsPersec"]);
                    }
                    catch (Exception e) { log.LogWrite(e.Message); }
                    try
                    {
                        PerfMemStr.PageReadsPersec = Convert.ToInt64(queryObj["PageReadsPersec"]);
                    }
                    catch (Exception e) { log.LogWrite(e.Message); }
                    try
                    {
                        PerfMemStr.CacheFaultsPersec = Convert.ToInt64(queryObj["CacheFaultsPersec"]);
                    }
                    catch (Exception e) { log.LogWrite(e.Message); }
                    try
                    {
                        PerfMemStr.TransitionFaultsPersec = Convert.ToInt64(queryObj["TransitionFaultsPersec"]);
                    }
                    catch (Exception e) { log.LogWrite(e.Message); }
                    try
                    {
                        PerfMemStr.WriteCopiesPersec = Convert.ToInt64(queryObj["WriteCopiesPersec"]);
                    }
                    catch (Exception e) { log.LogWrite(e.Message); }
                }
            }
            catch (Exception e)
            {
                // Catches failures of the query itself. In that case PerfMemStr keeps whatever was
                // filled before the failure.
                log.LogWrite("PerfMem Exception: " + e.Message);
            }
        }
    }
}
