/*
 * Turns two raw disk counter samples for one disk into a usage record and collects these records
 * in a list that can be ordered busiest first. getPerfDiskUsage takes an older and a newer sample
 * of the same instance. It turns time counters into percentages and I/O counters into per-second
 * rates, using the difference between the samples' timestamps. The caller must assign
 * PerfDiskUsageList before the first call. After all disks are added, PerfDiskUsageSort orders the
 * list, and the caller sets Result.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.ServiceProcess;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

namespace galvozo
{
    class PerfDiskUsage
    {
        /// <summary>
        /// Only members marked DataMember are serialized, and Order fixes their sequence in the
        /// output. All thirteen properties are marked, so the output keeps the same field order
        /// however the struct is laid out.
        /// </summary>
        [DataContract()]
        public struct PerfDiskUsageStruct
        {
            /// <summary>
            /// Backing fields for the serialized properties. They carry no attributes, so they are
            /// not written out on their own.
            /// </summary>
            private string _Name;
            private double _PercentDiskTime;
            private double _PercentIdleTime;
            private double _PercentDiskReadTime;
            private double _PercentDiskWriteTime;
            private double _PercentFreeSpace;
            private double _DiskBytesPersec;
            private double _DiskReadBytesPersec;
            private double _DiskReadsPersec;
            private double _DiskTransfersPersec;
            private double _DiskWriteBytesPersec;
            private double _DiskWritesPersec;
            private long _FreeMegabytes;

            /// <summary>
            /// With EmitDefaultValue false, Name is left out of the output when it is null. The
            /// numeric members have no such setting, so a value of 0 is still written.
            /// </summary>
            [DataMember(EmitDefaultValue = false, Order = 1)]
            public string Name
            {
                get { return _Name; }
                set { _Name = value; }
            }

            [DataMember(Order = 2)]
            public double PercentDiskTime
            {
                get { return _PercentDiskTime; }
                set { _PercentDiskTime = value; }
            }

            [DataMember(Order = 3)]
            public double PercentIdleTime
            {
                get { return _PercentIdleTime; }
                set { _PercentIdleTime = value; }
            }

            [DataMember(Order = 4)]
            public double PercentDiskReadTime
            {
                get { return _PercentDiskReadTime; }
                set { _PercentDiskReadTime = value; }
            }

            [DataMember(Order = 5)]
            public double PercentDiskWriteTime
            {
                get { return _PercentDiskWriteTime; }
                set { _PercentDiskWriteTime = value; }
            }

            [DataMember(Order = 6)]
            public double PercentFreeSpace
            {
                get { return _PercentFreeSpace; }
                set { _PercentFreeSpace = value; }
            }

            [DataMember(Order = 7)]
            public double DiskBytesPersec
            {
                get { return _DiskBytesPersec; }
                set { _DiskBytesPersec = value; }
            }

            [DataMember(Order = 8)]
            public double DiskReadBytesPersec
            {
                get { return _DiskReadBytesPersec; }
                set { _DiskReadBytesPersec = value; }
            }

            [DataMember(Order = 9)]
            public double DiskReadsPersec
            {
                get { return _DiskReadsPersec; }
                set { _DiskReadsPersec = value; }
            }

            [DataMember(Order = 10)]
            public double DiskTransfersPersec
            {
                get { return _DiskTransfersPersec; }
                set { _DiskTransfersPersec = value; }
            }

            [DataMember(Order = 11)]
            public double DiskWriteBytesPersec
            {
                get { return _DiskWriteBytesPersec; }
                set { _DiskWriteBytesPersec = value; }
            }

            [DataMember(Order = 12)]
            public double DiskWritesPersec
            {
                get { return _DiskWritesPersec; }
                set { _DiskWritesPersec = value; }
            }

            [DataMember(Order = 13)]
            public long FreeMegabytes
            {
                get { return _FreeMegabytes; }
                set { _FreeMegabytes = value; }
            }
        }

        /// <summary>
        /// Starts as null, so it must be assigned before getPerfDiskUsage runs. getPerfDisk creates
        /// the list before its loop.
        /// </summary>
        public List<PerfDiskUsageStruct> PerfDiskUsageList;

        private string _Error;
        public string Error
        {
            get { return _Error; }
            set { _Error = value; }
        }

        /// <summary>
        /// Both samples should come from the same counter instance. Name and FreeMegabytes are
        /// copied from the newer sample only, because they are current values rather than counters.
        /// </summary>
        public void getPerfDiskUsage(PerfDisk.PerfDiskStruct old, PerfDisk.PerfDiskStruct new_)
        {
            PerfDiskUsageStruct usage = new PerfDiskUsageStruct();
            usage.Name = new_.Name;
            usage.FreeMegabytes = new_.FreeMegabytes;

            // The timestamps count 100-nanosecond units. Converting the difference to double makes
            // every division below a floating-point division.
            double time_delta = (new_.Timestamp_Sys100NS - old.Timestamp_Sys100NS);
            // Samples taken at the same time give no rate: like 0/0, each is reported as 0.
            if (time_delta == 0)
                time_delta = Double.NaN;
            // A percentage is the change in the time counter divided by the elapsed time. For
            // example, a change of 25,000,000 over a delta of 50,000,000 gives 100 × 0.5 = 50.
            usage.PercentDiskTime = 100 * (new_.PercentDiskTime - old.PercentDiskTime) / time_delta;
            if (Double.IsNaN(usage.PercentDiskTime))
                usage.PercentDiskTime = 0;
            usage.PercentIdleTime = 100 * (new_.PercentIdleTime - old.PercentIdleTime) / time_delta;
            if (Double.IsNaN(usage.PercentIdleTime))
                usage.PercentIdleTime = 0;
            usage.PercentDiskReadTime = 100 * (new_.PercentDiskReadTime - old.PercentDiskReadTime) / time_delta;
            if (Double.IsNaN(usage.PercentDiskReadTime))
                usage.PercentDiskReadTime = 0;
            usage.PercentDiskWriteTime = 100 * (new_.PercentDiskWriteTime - old.PercentDiskWriteTime) / time_delta;
            if (Double.IsNaN(usage.PercentDiskWriteTime))
                usage.PercentDiskWriteTime = 0;
            // This uses only the newer sample, as the ratio of the counter to its base. For
            // example, 30 over 120 gives 25. If both are 0, the result is NaN, and the next line
            // turns it into 0.
            usage.PercentFreeSpace = 100.0 * new_.PercentFreeSpace / new_.PercentFreeSpace_Base;
            if (Double.IsNaN(usage.PercentFreeSpace))
                usage.PercentFreeSpace = 0;

            // TimeSpan.TicksPerSecond (10,000,000) turns a change per 100 ns into a change per
            // second. For example, a change of 500 over 50,000,000 units (5 s) gives 10,000,000 ×
            // 500 / 50,000,000 = 100 per second.
            usage.DiskBytesPersec = TimeSpan.TicksPerSecond * (new_.DiskBytesPersec - old.DiskBytesPersec) / time_delta;
            if (Double.IsNaN(usage.DiskBytesPersec))
                usage.DiskBytesPersec = 0;
            usage.DiskReadBytesPersec = TimeSpan.TicksPerSecond * (new_.DiskReadBytesPersec - old.DiskReadBytesPersec) / time_delta;
            if (Double.IsNaN(usage.DiskReadBytesPersec))
                usage.DiskReadBytesPersec = 0;
            usage.DiskReadsPersec = TimeSpan.TicksPerSecond * (new_.DiskReadsPersec - old.DiskReadsPersec) / time_delta;
            if (Double.IsNaN(usage.DiskReadsPersec))
                usage.DiskReadsPersec = 0;
            usage.DiskTransfersPersec = TimeSpan.TicksPerSecond * (new_.DiskTransfersPersec - old.DiskTransfersPersec) / time_delta;
            if (Double.IsNaN(usage.DiskTransfersPersec))
                usage.DiskTransfersPersec = 0;
            usage.DiskWriteBytesPersec = TimeSpan.TicksPerSecond * (new_.DiskWriteBytesPersec - old.DiskWriteBytesPersec) / time_delta;
            if (Double.IsNaN(usage.DiskWriteBytesPersec))
                usage.DiskWriteBytesPersec = 0;
            usage.DiskWritesPersec = TimeSpan.TicksPerSecond * (new_.DiskWritesPersec - old.DiskWritesPersec) / time_delta;
            if (Double.IsNaN(usage.DiskWritesPersec))
                usage.DiskWritesPersec = 0;

            // Each call appends one entry, and entries with the same name are not merged.
            PerfDiskUsageList.Add(usage);
        }

        public void PerfDiskUsageSort()
        {
            // The comparison is reversed (p2 against p1), so the highest PercentDiskTime comes
            // first. List.Sort is not stable, so entries that tie may appear in any order.
            PerfDiskUsageList.Sort(delegate (PerfDiskUsageStruct p1, PerfDiskUsageStruct p2) { return p2.PercentDiskTime.CompareTo(p1.PercentDiskTime); });
        }

        /// <summary>
        /// Stays false until a caller sets it. getPerfDisk sets it after sorting.
        /// </summary>
        public Boolean Result = false;
    }
}
