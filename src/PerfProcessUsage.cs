/*
 * Turns two raw snapshots of one process into a usage record. Memory, thread, handle and page-file
 * figures are copied from the newer sample, while CPU percentages and per-second I/O and
 * page-fault rates come from counter deltas divided by the elapsed timestamp delta. Each call
 * appends one record to PerfProcessUsageList, which the caller must create first, and
 * PerfProcessUsageSort then puts the busiest processes first. The struct carries DataContract
 * attributes, so a list can be serialized with its fields in a fixed order.
 */
using System;
using System.Management;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
namespace galvozo
{
    class PerfProcessUsage
    {
        /// <summary>
        /// Rates and percentages are Double because they come from division, while gauges such as
        /// memory sizes and counts stay Int64 as read.
        /// </summary>
        [DataContract]
        public struct PerfProcessUsageStruct
        {
            [DataMember(Order = 1)]
            public Int64 ProcessId { get; set; }
            /// <summary>
            /// Name alone has EmitDefaultValue false, so a null name is left out of serialized
            /// output instead of being written as null.
            /// </summary>
            [DataMember(Order = 2, EmitDefaultValue = false)]
            public string Name { get; set; }
            [DataMember(Order = 3)]
            public Double PercentProcessorTime { get; set; }
            [DataMember(Order = 4)]
            public Double PercentUserTime { get; set; }
            [DataMember(Order = 5)]
            public Double PercentPrivilegedTime { get; set; }
            [DataMember(Order = 6)]
            public Double IODataBytesPersec { get; set; }
            [DataMember(Order = 7)]
            public Double IODataOperationsPersec { get; set; }
            [DataMember(Order = 8)]
            public Double IOOtherBytesPersec { get; set; }
            [DataMember(Order = 9)]
            public Double IOOtherOperationsPersec { get; set; }
            [DataMember(Order = 10)]
            public Double IOReadBytesPersec { get; set; }
            [DataMember(Order = 11)]
            public Double IOReadOperationsPersec { get; set; }
            [DataMember(Order = 12)]
            public Double IOWriteBytesPersec { get; set; }
            [DataMember(Order = 13)]
            public Double IOWriteOperationsPersec { get; set; }
            [DataMember(Order = 14)]
            public Int64 PrivateBytes { get; set; }
            [DataMember(Order = 15)]
            public Int64 WorkingSet { get; set; }
            [DataMember(Order = 16)]
            public Int64 WorkingSetPrivate { get; set; }
            [DataMember(Order = 17)]
            public Int64 PoolNonpagedBytes { get; set; }
            [DataMember(Order = 18)]
            public Int64 PoolPagedBytes { get; set; }
            [DataMember(Order = 19)]
            public Double PageFaultsPersec { get; set; }
            [DataMember(Order = 20)]
            public Int64 PageFileBytes { get; set; }
            [DataMember(Order = 21)]
            public Int64 ThreadCount { get; set; }
            [DataMember(Order = 22)]
            public Int64 HandleCount { get; set; }
        }
        public bool Result = false;
        /// <summary>
        /// Not created in this class; it has to be assigned before getPerfProcessUsage runs, or Add
        /// throws NullReferenceException.
        /// </summary>
        public List<PerfProcessUsageStruct> PerfProcessUsageList;
        private string _Error;
        public string Error
        {
            get { return _Error; }
            set { _Error = value; }
        }
        /// <summary>
        /// old and new_ should be samples of the same process with new_ taken later; identity and
        /// gauge fields come from new_ only.
        /// </summary>
        public void getPerfProcessUsage(PerfProcess.PerfProcessInfoStruct old, PerfProcess.PerfProcessInfoStruct new_)
        {
            PerfProcessUsageStruct perfProcess = new PerfProcessUsageStruct();

            perfProcess.ProcessId = new_.ProcessId;
            perfProcess.Name = new_.Name;
            perfProcess.WorkingSet = new_.WorkingSet;
            perfProcess.WorkingSetPrivate = new_.WorkingSetPrivate;
            perfProcess.PrivateBytes = new_.PrivateBytes;
            perfProcess.PoolPagedBytes = new_.PoolPagedBytes;
            perfProcess.PoolNonpagedBytes = new_.PoolNonpagedBytes;
            perfProcess.ThreadCount = new_.ThreadCount;
            perfProcess.HandleCount = new_.HandleCount;
            perfProcess.PageFileBytes = new_.PageFileBytes;
            // Elapsed time in 100-nanosecond units, the same unit as TimeSpan ticks.
            Double perfTimestamp = (new_.Timestamp_Sys100NS - old.Timestamp_Sys100NS);
            // Samples taken at the same time give no rate: like 0/0, each is reported as 0.
            if (perfTimestamp == 0) perfTimestamp = Double.NaN;
            Double procCount = Environment.ProcessorCount;
            // CPU time counters also count in 100 ns units, so delta over elapsed is the share of
            // one processor, and dividing by the processor count scales it to the whole machine.
            // For example, 5,000,000 ticks of CPU over 10,000,000 elapsed on 4 processors gives
            // 100 * 5000000 / 10000000 / 4 = 12.5.
            perfProcess.PercentProcessorTime = 100 * (new_.PercentProcessorTime - old.PercentProcessorTime) / perfTimestamp / procCount;
            // Only NaN is replaced, and it arises only from the zero-elapsed case; a zero counter
            // delta over a nonzero interval already gives 0.
            if (Double.IsNaN(perfProcess.PercentProcessorTime)) perfProcess.PercentProcessorTime = 0;
            perfProcess.PercentUserTime = 100 * (new_.PercentUserTime - old.PercentUserTime) / perfTimestamp / procCount;
            if (Double.IsNaN(perfProcess.PercentUserTime)) perfProcess.PercentUserTime = 0;
            perfProcess.PercentPrivilegedTime = 100 * (new_.PercentPrivilegedTime - old.PercentPrivilegedTime) / perfTimestamp / procCount;
            if (Double.IsNaN(perfProcess.PercentPrivilegedTime)) perfProcess.PercentPrivilegedTime = 0;
            // Counts become per-second rates by scaling ticks to seconds. For example, 2,000
            // faults over 20,000,000 ticks (two seconds) give 10000000 * 2000 / 20000000 = 1000
            // per second. Unlike the percentages, these are not divided by the processor count.
            perfProcess.PageFaultsPersec = TimeSpan.TicksPerSecond * (new_.PageFaultsPersec - old.PageFaultsPersec) / perfTimestamp;
            if (Double.IsNaN(perfProcess.PageFaultsPersec)) perfProcess.PageFaultsPersec = 0;
            perfProcess.IOWriteBytesPersec = TimeSpan.TicksPerSecond * (new_.IOWriteBytesPersec - old.IOWriteBytesPersec) / perfTimestamp;
            if (Double.IsNaN(perfProcess.IOWriteBytesPersec)) perfProcess.IOWriteBytesPersec = 0;
            perfProcess.IOReadBytesPersec = TimeSpan.TicksPerSecond * (new_.IOReadBytesPersec - old.IOReadBytesPersec) / perfTimestamp;
            if (Double.IsNaN(perfProcess.IOReadBytesPersec)) perfProcess.IOReadBytesPersec = 0;
            perfProcess.IOOtherBytesPersec = TimeSpan.TicksPerSecond * (new_.IOOtherBytesPersec - old.IOOtherBytesPersec) / perfTimestamp;
            if (Double.IsNaN(perfProcess.IOOtherBytesPersec)) perfProcess.IOOtherBytesPersec = 0;
            perfProcess.IODataBytesPersec = TimeSpan.TicksPerSecond * (new_.IODataBytesPersec - old.IODataBytesPersec) / perfTimestamp;
            if (Double.IsNaN(perfProcess.IODataBytesPersec)) perfProcess.IODataBytesPersec = 0;
            perfProcess.IOWriteOperationsPersec = TimeSpan.TicksPerSecond * (new_.IOWriteOperationsPersec - old.IOWriteOperationsPersec) / perfTimestamp;
            if (Double.IsNaN(perfProcess.IOWriteOperationsPersec)) perfProcess.IOWriteOperationsPersec = 0;
            perfProcess.IOReadOperationsPersec = TimeSpan.TicksPerSecond * (new_.IOReadOperationsPersec - old.IOReadOperationsPersec) / perfTimestamp;
            if (Double.IsNaN(perfProcess.IOReadOperationsPersec)) perfProcess.IOReadOperationsPersec = 0;
            perfProcess.IOOtherOperationsPersec = TimeSpan.TicksPerSecond * (new_.IOOtherOperationsPersec - old.IOOtherOperationsPersec) / perfTimestamp;
            if (Double.IsNaN(perfProcess.IOOtherOperationsPersec)) perfProcess.IOOtherOperationsPersec = 0;
            perfProcess.IODataOperationsPersec = TimeSpan.TicksPerSecond * (new_.IODataOperationsPersec - old.IODataOperationsPersec) / perfTimestamp;
            if (Double.IsNaN(perfProcess.IODataOperationsPersec)) perfProcess.IODataOperationsPersec = 0;
            // The struct is added by value, so changes to perfProcess after this line would not
            // reach the list.
            PerfProcessUsageList.Add(perfProcess);
        }
        public void PerfProcessUsageSort()
        {
            // Compares p2 to p1, which reverses the default order, so the highest
            // PercentProcessorTime comes first. List.Sort is unstable, so equal values can end up
            // in any order.
            PerfProcessUsageList.Sort((PerfProcessUsageStruct p1, PerfProcessUsageStruct p2) =>
            {
                return p2.PercentProcessorTime.CompareTo(p1.PercentProcessorTime);
            });
        }
    }
}
