/*
 * Fills PerfDiskDict with one PerfDiskStruct per logical disk instance, keyed by instance name.
 * get first reads the Win32_PerfRawData_PerfDisk_LogicalDisk management class. If that query or
 * its enumeration throws, get logs the message and calls GetDiskPerfsNative, which samples the
 * LogicalDisk performance counter category for every ready drive plus "_Total". Both paths store
 * raw counter readings, not computed rates or percentages, together with a timestamp. The
 * dictionary is replaced on every get call, the first record for a name is kept and later
 * duplicates are dropped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;

namespace galvozo
{
    /// <summary>
    /// Only get is public. It must run before PerfDiskDict is read, because the dictionary is null
    /// until then.
    /// </summary>
    class PerfDisk
    {
        /// <summary>
        /// Not marked for data contract serialization, unlike OsInfoStruct. Its property names
        /// mirror the raw management class properties so that get can copy them by name.
        /// Timestamp_Sys100NS holds the management timestamp on the first path but a performance
        /// counter tick count on the native path, so its unit depends on which path filled the
        /// record.
        /// </summary>
        public struct PerfDiskStruct
        {
            private string name;
            private Int64 timestamp_sys100ns;
            private Int64 percentDiskTime;
            private Int64 percentIdleTime;
            private Int64 percentDiskReadTime;
            private Int64 percentDiskWriteTime;
            private Int64 percentFreeSpace;
            private Int64 percentFreeSpaceBase;
            private Int64 diskBytesPersec;
            private Int64 diskReadBytesPersec;
            private Int64 diskReadsPersec;
            private Int64 diskTransfersPersec;
            private Int64 diskWriteBytesPersec;
            private Int64 diskWritesPersec;
            private Int64 freeMegabytes;

            public string Name
            {
                get { return name; }
                set { name = value; }
            }

            public Int64 Timestamp_Sys100NS
            {
                get { return timestamp_sys100ns; }
                set { timestamp_sys100ns = value; }
            }

            public Int64 PercentDiskTime
            {
                get { return percentDiskTime; }
                set { percentDiskTime = value; }
            }

            public Int64 PercentIdleTime
            {
                get { return percentIdleTime; }
                set { percentIdleTime = value; }
            }

            public Int64 PercentDiskReadTime
            {
                get { return percentDiskReadTime; }
                set { percentDiskReadTime = value; }
            }

            public Int64 PercentDiskWriteTime
            {
                get { return percentDiskWriteTime; }
                set { percentDiskWriteTime = value; }
            }

            public Int64 PercentFreeSpace
            {
                get { return percentFreeSpace; }
                set { percentFreeSpace = value; }
            }

            public Int64 PercentFreeSpace_Base
            {
                get { return percentFreeSpaceBase; }
                set { percentFreeSpaceBase = value; }
            }

            public Int64 DiskBytesPersec
            {
                get { return diskBytesPersec; }
                set { diskBytesPersec = value; }
            }

            public Int64 DiskReadBytesPersec
            {
                get { return diskReadBytesPersec; }
                set { diskReadBytesPersec = value; }
            }

            public Int64 DiskReadsPersec
            {
                get { return diskReadsPersec; }
                set { diskReadsPersec = value; }
            }

            public Int64 DiskTransfersPersec
            {
                get { return diskTransfersPersec; }
                set { diskTransfersPersec = value; }
            }

            public Int64 DiskWriteBytesPersec
            {
                get { return diskWriteBytesPersec; }
                set { diskWriteBytesPersec = value; }
            }

            public Int64 DiskWritesPersec
            {
                get { return diskWritesPersec; }
                set { diskWritesPersec = value; }
            }

            public Int64 FreeMegabytes
            {
                get { return freeMegabytes; }
                set { freeMegabytes = value; }
            }
        }

        /// <summary>
        /// Supplies the tick count used as the timestamp on the native path; Stopwatch.GetTimestamp
        /// is the substitute when this call returns false.
        /// </summary>
        [DllImport("Kernel32.dll")]
        private static extern bool QueryPerformanceCounter(out long lpPerformanceCount);

        [DllImport("Kernel32.dll")]
        private static extern bool QueryPerformanceFrequency(out long lpFrequency);

        /// <summary>
        /// Keyed by instance name such as "C:" or "_Total". Records from a failed management
        /// enumeration remain when the native path adds more.
        /// </summary>
        public Dictionary<string, PerfDiskStruct> PerfDiskDict;

        /// <summary>
        /// Each record is built field by field so that a failing property only leaves that field at
        /// 0. A failure outside those per-field blocks, including one while reading Name, abandons
        /// the enumeration and switches to the native path.
        /// </summary>
        public void get(LogWriter log)
        {
            PerfDiskDict = new Dictionary<string, PerfDiskStruct>();
            try
            {
                ManagementObjectSearcher moQueryCollection =
                    new ManagementObjectSearcher("select * from Win32_PerfRawData_PerfDisk_LogicalDisk");
                foreach (ManagementObject moQuery in moQueryCollection.Get())
                {
                    PerfDiskStruct result = new PerfDiskStruct();
                    // No per-field try here: a missing Name throws into the outer catch and
                    // triggers the native fallback.
                    result.Name = moQuery["Name"].ToString();
                    try
                    {
                        // Convert.ToInt64 returns 0 for a null property value, so an absent
                        // reading becomes 0 without an exception. Only a property the class lacks,
                        // or a value that cannot be converted, reaches the catch.
                        result.Timestamp_Sys100NS = Convert.ToInt64(moQuery["Timestamp_Sys100NS"]);
                    }
                    catch (Exception ex)
                    {
                        log.LogWrite(ex.Message);
                    }
                    try
                    {
                        result.PercentDiskTime = Convert.ToInt64(moQuery["PercentDiskTime"]);
                    }
                    catch (Exception ex)
                    {
                        log.LogWrite(ex.Message);
                    }
                    try
                    {
                        result.PercentIdleTime = Convert.ToInt64(moQuery["PercentIdleTime"]);
                    }
                    catch (Exception ex)
                    {
                        log.LogWrite(ex.Message);
                    }
                    try
                    {
                        result.PercentDiskReadTime = Convert.ToInt64(moQuery["PercentDiskReadTime"]);
                    }
                    catch (Exception ex)
                    {
                        log.LogWrite(ex.Message);
                    }
                    try
                    {
                        result.PercentDiskWriteTime = Convert.ToInt64(moQuery["PercentDiskWriteTime"]);
                    }
                    catch (Exception ex)
                    {
                        log.LogWrite(ex.Message);
                    }
                    try
                    {
                        result.PercentFreeSpace = Convert.ToInt64(moQuery["PercentFreeSpace"]);
                    }
                    catch (Exception ex)
                    {
                        log.LogWrite(ex.Message);
                    }
                    try
                    {
                        result.PercentFreeSpace_Base = Convert.ToInt64(moQuery["PercentFreeSpace_Base"]);
                    }
                    catch (Exception ex)
                    {
                        log.LogWrite(ex.Message);
                    }
                    try
                    {
                        result.DiskBytesPersec = Convert.ToInt64(moQuery["DiskBytesPersec"]);
                    }
                    catch (Exception ex)
                    {
                        log.LogWrite(ex.Message);
                    }

                    try
                    {
                        result.DiskReadBytesPersec = Convert.ToInt64(moQuery["DiskReadBytesPersec"]);
                    }
                    catch (Exception ex)
                    {
                        log.LogWrite(ex.Message);
                    }

                    try
                    {
                        result.DiskReadsPersec = Convert.ToInt64(moQuery["DiskReadsPersec"]);
                    }
                    catch (Exception ex)
                    {
                        log.LogWrite(ex.Message);
                    }

                    try
                    {
                        result.DiskTransfersPersec = Convert.ToInt64(moQuery["DiskTransfersPersec"]);
                    }
                    catch (Exception ex)
                    {
                        log.LogWrite(ex.Message);
                    }

                    try
                    {
                        result.DiskWriteBytesPersec = Convert.ToInt64(moQuery["DiskWriteBytesPersec"]);
                    }
                    catch (Exception ex)
                    {
                        log.LogWrite(ex.Message);
                    }

                    try
                    {
                        result.DiskWritesPersec = Convert.ToInt64(moQuery["DiskWritesPersec"]);
                    }
                    catch (Exception ex)
                    {
                        log.LogWrite(ex.Message);
                    }

                    try
                    {
                        result.FreeMegabytes = Convert.ToInt64(moQuery["FreeMegabytes"]);
                    }
                    catch (Exception ex)
                    {
                        log.LogWrite(ex.Message);
                    }

                    // A repeated name keeps the first record and silently drops the later one; Add
                    // alone would throw and abort the whole enumeration.
                    if (!PerfDiskDict.ContainsKey(result.Name))
                        PerfDiskDict.Add(result.Name, result);
                }

            }
            catch (Exception e)
            {
                // The message is logged before the fallback so the log shows why counter sampling
                // was used.
                log.LogWrite("PerfDisk Exception: " + e.Message);
                // Adds to the same dictionary, so names already added from the management data win
                // over the sampled ones.
                GetDiskPerfsNative(log);
            }
        }

        /// <summary>
        /// Samples twelve LogicalDisk counters per instance. Each counter is primed with NextValue,
        /// then the thread sleeps one second, then RawValue is read. That costs at least one second
        /// per instance: with C: and D: ready, the list is "C:", "D:", "_Total" and the call takes
        /// at least three seconds. Any exception ends sampling for all remaining instances, keeps
        /// the records already added and is only logged.
        /// </summary>
        private void GetDiskPerfsNative(LogWriter log)
        {
            // Counter instance names collected from the drive list, with "_Total" appended last.
            List<string> instanceNames = new List<string>();

            try
            {
                PerformanceCounter per_usage = null, per_read_time = null, per_write_time = null;
                PerformanceCounter per_reads_per_sec = null, per_writes_per_sec = null, per_trans_per_sec = null;
                PerformanceCounter per_read_bytes_per_sec = null, per_write_bytes_per_sec = null, per_bytes_per_sec = null;
                PerformanceCounter per_idle_time = null, per_free_megabytes = null, per_free_percent = null;

                DriveInfo[] allDrives = DriveInfo.GetDrives();

                // The dictionary stays empty when the category is missing, because get has already
                // created it.
                if (!PerformanceCounterCategory.Exists("LogicalDisk"))
                {
                    log.LogWrite("PhysicalDisk counter category doesn't exist");
                    return;
                }

                foreach (DriveInfo d in allDrives)
                {
                    // Drives that are not ready, such as removable drives without media, and drives
                    // with no LogicalDisk instance, such as mapped network drives, are skipped so no
                    // counter is opened for an instance that does not exist.
                    if (d.IsReady == true && PerformanceCounterCategory.InstanceExists(d.Name.Substring(0, 2), "LogicalDisk"))
                    {
                        // Cuts a root path such as "C:\" down to "C:", the form LogicalDisk
                        // instance names take.
                        instanceNames.Add(d.Name.Substring(0, 2));
                    }
                }

                // The aggregate instance is sampled like a drive and stored under the key
                // "_Total".
                instanceNames.Add("_Total");
                long timestamp;

                foreach (string disk in instanceNames)
                {
                    // Every numeric field starts at 0, which makes the += steps below equal plain
                    // assignment. The placeholder name is overwritten on the next line.
                    PerfDiskStruct result = new PerfDiskStruct()
                    {
                        Name = "null",
                        PercentDiskTime = 0,
                        PercentIdleTime = 0,
                        PercentDiskReadTime = 0,
                        PercentDiskWriteTime = 0,
                        PercentFreeSpace = 0,
                        PercentFreeSpace_Base = 0,
                        DiskBytesPersec = 0,
                        DiskReadBytesPersec = 0,
                        DiskReadsPersec = 0,
                        DiskTransfersPersec = 0,
                        DiskWriteBytesPersec = 0,
                        DiskWritesPersec = 0,
                        FreeMegabytes = 0
                    };
                    result.Name = disk;

                    // Taken before the counters are created and the thread sleeps, so it precedes
                    // the readings by at least one second.
                    if (!QueryPerformanceCounter(out timestamp))
                        timestamp = Stopwatch.GetTimestamp();

                    // The existence checks only log. Construction still follows, and a missing
                    // counter or instance then makes the counter throw into the outer catch.
                    if (!PerformanceCounterCategory.CounterExists("% Disk Time", "LogicalDisk"))
                    {
                        log.LogWrite("Counter % Disk Time does not exist!");
                    }

                    per_usage = new PerformanceCounter("LogicalDisk", "% Disk Time", disk);
                    // The first NextValue result is discarded. The call opens the counter and
                    // takes the initial sample that the second sample after the pause is compared
                    // against.
                    per_usage.NextValue();

                    if (!PerformanceCounterCategory.CounterExists("% Disk Read Time", "LogicalDisk"))
                    {
                        log.LogWrite("Counter % Disk Read Time does not exist!");
                    }

                    per_read_time = new PerformanceCounter("LogicalDisk", "% Disk Read Time", disk);
                    per_read_time.NextValue();

                    if (!PerformanceCounterCategory.CounterExists("% Disk Write Time", "LogicalDisk"))
                    {
                        log.LogWrite("Counter % Disk Write Time does not exist!");
                    }

                    per_write_time = new PerformanceCounter("LogicalDisk", "% Disk Write Time", disk);
                    per_write_time.NextValue();

                    if (!PerformanceCounterCategory.CounterExists("Disk Reads/Sec", "LogicalDisk"))
                    {
                        log.LogWrite("Counter Disk Reads/Sec does not exist!");
                    }

                    per_reads_per_sec = new PerformanceCounter("LogicalDisk", "Disk Reads/Sec", disk);
                    per_reads_per_sec.NextValue();

                    if (!PerformanceCounterCategory.CounterExists("Disk Writes/Sec", "LogicalDisk"))
                    {
                        log.LogWrite("Counter Disk Writes/Sec does not exist!");
                    }

                    per_writes_per_sec = new PerformanceCounter("LogicalDisk", "Disk Writes/Sec", disk);
                    per_writes_per_sec.NextValue();

                    if (!PerformanceCounterCategory.CounterExists("Disk Transfers/sec", "LogicalDisk"))
                    {
                        log.LogWrite("Counter Disk Transfers/sec does not exist!");
                    }

                    per_trans_per_sec = new PerformanceCounter("LogicalDisk", "Disk Transfers/sec", disk);
                    per_trans_per_sec.NextValue();

                    if (!PerformanceCounterCategory.CounterExists("Disk Read Bytes/sec", "LogicalDisk"))
                    {
                        log.LogWrite("Counter Disk Read Bytes/sec does not exist!");
                    }

                    per_read_bytes_per_sec = new PerformanceCounter("LogicalDisk", "Disk Read Bytes/sec", disk);
                    per_read_bytes_per_sec.NextValue();

                    if (!PerformanceCounterCategory.CounterExists("Disk Write Bytes/sec", "LogicalDisk"))
                    {
                        log.LogWrite("Counter Disk Write Bytes/sec does not exist!");
                    }

                    per_write_bytes_per_sec = new PerformanceCounter("LogicalDisk", "Disk Write Bytes/sec", disk);
                    per_write_bytes_per_sec.NextValue();

                    if (!PerformanceCounterCategory.CounterExists("Disk Bytes/sec", "LogicalDisk"))
                    {
                        log.LogWrite("Counter Disk Bytes/sec does not exist!");
                    }

                    per_bytes_per_sec = new PerformanceCounter("LogicalDisk", "Disk Bytes/sec", disk);
                    per_bytes_per_sec.NextValue();

                    if (!PerformanceCounterCategory.CounterExists("% Idle Time", "LogicalDisk"))
                    {
                        log.LogWrite("Counter % Idle Time does not exist!");
                    }

                    per_idle_time = new PerformanceCounter("LogicalDisk", "% Idle Time", disk);
                    per_idle_time.NextValue();

                    if (!PerformanceCounterCategory.CounterExists("Free Megabytes", "LogicalDisk"))
                    {
                        log.LogWrite("Counter Free Megabytes does not exist!");
                    }

                    per_free_megabytes = new PerformanceCounter("LogicalDisk", "Free Megabytes", disk);
                    per_free_megabytes.NextValue();

                    if (!PerformanceCounterCategory.CounterExists("% Free Space", "LogicalDisk"))
                    {
                        log.LogWrite("Counter % Free Space does not exist!");
                    }

                    per_free_percent = new PerformanceCounter("LogicalDisk", "% Free Space", disk);
                    per_free_percent.NextValue();

                    // One pause per instance covers all twelve counters primed above.
                    Thread.Sleep(1000);

                    // RawValue gives the undivided counter count, matching the raw management
                    // class used by get, so both paths store comparable kinds of values.
                    result.PercentDiskTime = per_usage.RawValue;
                    result.PercentDiskReadTime = per_read_time.RawValue;
                    result.PercentDiskWriteTime = per_write_time.RawValue;
                    // The fields start at 0, so += stores the raw reading unchanged.
                    result.DiskReadsPersec += per_reads_per_sec.RawValue;
                    result.DiskWritesPersec += per_writes_per_sec.RawValue;
                    result.DiskTransfersPersec += per_trans_per_sec.RawValue;
                    result.DiskBytesPersec += per_bytes_per_sec.RawValue;
                    result.DiskWriteBytesPersec += per_write_bytes_per_sec.RawValue;
                    result.DiskReadBytesPersec += per_read_bytes_per_sec.RawValue;

                    result.PercentIdleTime += per_idle_time.RawValue;
                    // Holds the raw value of the Free Megabytes counter.
                    result.FreeMegabytes = per_free_megabytes.RawValue;
                    result.PercentFreeSpace = per_free_percent.RawValue;
                    // Ticks from QueryPerformanceCounter or Stopwatch, not 100-nanosecond units,
                    // even though the field name suggests otherwise.
                    result.Timestamp_Sys100NS = timestamp;
                    // The base that the raw free-space value is a share of, read from the counter
                    // itself, so a full disk with no free space still gives its size.
                    result.PercentFreeSpace_Base = per_free_percent.NextSample().BaseValue;

                    // Every stored value is logged for each instance, fourteen log lines per
                    // instance.
                    log.LogWrite(string.Format("PercentDiskTime: {0}%", result.PercentDiskTime));
                    log.LogWrite(string.Format("PercentDiskReadTime: {0}%", result.PercentDiskReadTime));
                    log.LogWrite(string.Format("PercentDiskWriteTime: {0}%", result.PercentDiskWriteTime));
                    log.LogWrite(string.Format("DiskReadsPersec: {0}", result.DiskReadsPersec));
                    log.LogWrite(string.Format("DiskWritesPersec: {0}", result.DiskWritesPersec));
                    log.LogWrite(string.Format("DiskTransfersPersec: {0}", result.DiskTransfersPersec));
                    log.LogWrite(string.Format("DiskBytesPersec: {0}", result.DiskBytesPersec));
                    log.LogWrite(string.Format("DiskReadBytesPersec: {0}", result.DiskReadBytesPersec));
                    log.LogWrite(string.Format("DiskWriteBytesPersec: {0}", result.DiskWriteBytesPersec));
                    log.LogWrite(string.Format("PercentIdleTime: {0}%", result.PercentIdleTime));
                    log.LogWrite(string.Format("FreeMegabytes: {0}", result.FreeMegabytes));
                    log.LogWrite(string.Format("PercentFreeSpace: {0}%", result.PercentFreeSpace));
                    log.LogWrite(string.Format("Timestamp_Sys100NS: {0}", result.Timestamp_Sys100NS));
                    log.LogWrite(string.Format("PercentFreeSpace_Base: {0}%", result.PercentFreeSpace_Base));

                    // Keeps a record already added for the same name, including one from the
                    // management path, and drops the new sample.
                    if (!PerfDiskDict.ContainsKey(result.Name))
                        PerfDiskDict.Add(result.Name, result);
                }
            }
            catch (Exception error)
            {
                // Only the message is logged. Instances not yet sampled are missing from the
                // dictionary, and counters already created stay open.
                log.LogWrite(error.Message);
            }
        }
    }
}
