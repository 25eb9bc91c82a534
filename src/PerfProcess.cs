/*
 * Takes one snapshot of the raw per-process performance counters that WMI exposes through
 * Win32_PerfRawData_PerfProc_Process and stores one struct per process instance in
 * PerfProcessInfoDict. The values are cumulative raw counters, not rates, so a usage figure needs
 * two snapshots: the earlier dictionary must be kept before get is called again. Errors go to the
 * supplied LogWriter and are never rethrown.
 */
using System;
using System.Management;
using System.Collections.Generic;
namespace galvozo
{
    class PerfProcess
    {
        /// <summary>
        /// Holds counter values exactly as read: the Persec and Percent fields are running totals
        /// that only mean something as the difference between two samples, and Timestamp_Sys100NS
        /// is the sample time in 100-nanosecond units used to scale that difference.
        /// </summary>
        public struct PerfProcessInfoStruct
        {
            public Int64 ProcessId;
            public string Name;
            public Int64 Timestamp_Sys100NS;
            public Int64 PercentProcessorTime;
            public Int64 PercentUserTime;
            public Int64 PercentPrivilegedTime;
            public Int64 IODataBytesPersec;
            public Int64 IODataOperationsPersec;
            public Int64 IOOtherBytesPersec;
            public Int64 IOOtherOperationsPersec;
            public Int64 IOReadBytesPersec;
            public Int64 IOReadOperationsPersec;
            public Int64 IOWriteBytesPersec;
            public Int64 IOWriteOperationsPersec;
            public Int64 WorkingSet;
            public Int64 WorkingSetPrivate;
            public Int64 PrivateBytes;
            public Int64 PoolNonpagedBytes;
            public Int64 PoolPagedBytes;
            public Int64 PageFileBytes;
            public Int64 PageFaultsPersec;
            public Int64 ThreadCount;
            public Int64 HandleCount;
        }
        /// <summary>
        /// A new dictionary is assigned on every get call, so a reference taken before the call
        /// still points at the previous snapshot.
        /// </summary>
        public Dictionary<string, PerfProcessInfoStruct> PerfProcessInfoDict;
        public void get(LogWriter log)
        {
            try
            {
                // Created before the query, so if the query throws partway the dictionary holds
                // the processes read up to that point instead of being null.
                PerfProcessInfoDict = new Dictionary<string, PerfProcessInfoStruct>();
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_PerfRawData_PerfProc_Process");
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    PerfProcessInfoStruct perfProcessInfo = new PerfProcessInfoStruct();
                    // Each counter has its own try, so one unreadable property only logs its
                    // message and leaves that field at 0 while the rest are still read; a null
                    // value converts to 0 without an exception.
                    try { perfProcessInfo.ProcessId = Convert.ToInt64(queryObj["IDProcess"]); } catch (Exception e) { log.LogWrite(e.Message); }
                    // A null name stays null, which makes the key end in a bare colon.
                    if (queryObj["Name"] != null) perfProcessInfo.Name = queryObj["Name"].ToString();
                    try { perfProcessInfo.Timestamp_Sys100NS = Convert.ToInt64(queryObj["Timestamp_Sys100NS"]); } catch (Exception e) { log.LogWrite(e.Message); }
                    try { perfProcessInfo.PercentProcessorTime = Convert.ToInt64(queryObj["PercentProcessorTime"]); } catch (Exception e) { log.LogWrite(e.Message); }
                    try { perfProcessInfo.PercentUserTime = Convert.ToInt64(queryObj["PercentUserTime"]); } catch (Exception e) { log.LogWrite(e.Message); }
                    try { perfProcessInfo.PercentPrivilegedTime = Convert.ToInt64(queryObj["PercentPrivilegedTime"]); } catch (Exception e) { log.LogWrite(e.Message); }
                    try { perfProcessInfo.IODataBytesPersec = Convert.ToInt64(queryObj["IODataBytesPersec"]); } catch (Exception e) { log.LogWrite(e.Message); }
                    try { perfProcessInfo.IODataOperationsPersec = Convert.ToInt64(queryObj["IODataOperationsPersec"]); } catch (Exception e) { log.LogWrite(e.Message); }
                    try { perfProcessInfo.IOOtherBytesPersec = Convert.ToInt64(queryObj["IOOtherBytesPersec"]); } catch (Exception e) { log.LogWrite(e.Message); }
                    try { perfProcessInfo.IOOtherOperationsPersec = Convert.ToInt64(queryObj["IOOtherOperationsPersec"]); } catch (Exception e) { log.LogWrite(e.Message); }
                    try { perfProcessInfo.IOReadBytesPersec = Convert.ToInt64(queryObj["IOReadBytesPersec"]); } catch (Exception e) { log.LogWrite(e.Message); }
                    try { perfProcessInfo.IOReadOperationsPersec = Convert.ToInt64(queryObj["IOReadOperationsPersec"]); } catch (Exception e) { log.LogWrite(e.Message); }
                    try { perfProcessInfo.IOWriteBytesPersec = Convert.ToInt64(queryObj["IOWriteBytesPersec"]); } catch (Exception e) { log.LogWrite(e.Message); }
                    try { perfProcessInfo.IOWriteOperationsPersec = Convert.ToInt64(queryObj["IOWriteOperationsPersec"]); } catch (Exception e) { log.LogWrite(e.Message); }
                    try { perfProcessInfo.WorkingSet = Convert.ToInt64(queryObj["WorkingSet"]); } catch (Exception e) { log.LogWrite(e.Message); }
                    try { perfProcessInfo.WorkingSetPrivate = Convert.ToInt64(queryObj["WorkingSetPrivate"]); } catch (Exception e) { log.LogWrite(e.Message); }
                    try { perfProcessInfo.PrivateBytes = Convert.ToInt64(queryObj["PrivateBytes"]); } catch (Exception e) { log.LogWrite(e.Message); }
                    try { perfProcessInfo.PoolNonpagedBytes = Convert.ToInt64(queryObj["PoolNonpagedBytes"]); } catch (Exception e) { log.LogWrite(e.Message); }
                    try { perfProcessInfo.PoolPagedBytes = Convert.ToInt64(queryObj["PoolPagedBytes"]); } catch (Exception e) { log.LogWrite(e.Message); }
                    try { perfProcessInfo.PageFileBytes = Convert.ToInt64(queryObj["PageFileBytes"]); } catch (Exception e) { log.LogWrite(e.Message); }
                    try { perfProcessInfo.PageFaultsPersec = Convert.ToInt64(queryObj["PageFaultsPersec"]); } catch (Exception e) { log.LogWrite(e.Message); }
                    try { perfProcessInfo.ThreadCount = Convert.ToInt64(queryObj["ThreadCount"]); } catch (Exception e) { log.LogWrite(e.Message); }
                    try { perfProcessInfo.HandleCount = Convert.ToInt64(queryObj["HandleCount"]); } catch (Exception e) { log.LogWrite(e.Message); }
                    // The id is right-aligned in ten characters, so id 1234 with name app gives "
                    // 1234:app"; the same process instance produces the same key in every
                    // snapshot.
                    string key = String.Format("{0,10}:{1}", perfProcessInfo.ProcessId, perfProcessInfo.Name);
                    // A later instance with an existing key is dropped, so the first one returned
                    // by WMI is kept.
                    if (!PerfProcessInfoDict.ContainsKey(key)) PerfProcessInfoDict.Add(key, perfProcessInfo);
                }
            }
            catch (Exception e)
            {
                // Any failure of the query or its enumeration ends the whole snapshot; it is
                // logged with a prefix.
                log.LogWrite("PerfProcess Exception: " + e.Message);
            }
        }
    }
}
