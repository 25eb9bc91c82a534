/*
 * Builds one memory usage record from an older and a newer PerfMem snapshot. The byte amounts are
 * current sizes, so they are copied from the newer snapshot. The five fault and page counters are
 * cumulative, so they become per-second rates from their change over the timestamp difference.
 * getPerfMem in PerfInfo calls getPerfMemUsage once, then sets Result.
 */
using System;
using System.Management;
using System.ServiceProcess;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

namespace galvozo
{
    class PerfMemUsage
    {
        /// <summary>
        /// All twelve members are serialized in the order set by Order. There is no name member,
        /// because memory has a single instance.
        /// </summary>
        [DataContract()]
        public struct PerfMemUsageStruct
        {
            private long _AvailableBytes;
            private long _PoolNonpagedBytes;
            private long _PoolPagedBytes;
            private long _PoolPagedResidentBytes;
            private long _CommittedBytes;
            private long _CommitLimit;
            private long _CacheBytes;
            private double _PageFaultsPersec;
            private double _PageReadsPersec;
            private double _CacheFaultsPersec;
            private double _TransitionFaultsPersec;
            private double _WriteCopiesPersec;

            [DataMember(Order = 1)]
            public long AvailableBytes
            {
                get { return _AvailableBytes; }
                set { _AvailableBytes = value; }
            }

            [DataMember(Order = 2)]
            public long PoolNonpagedBytes
            {
                get { return _PoolNonpagedBytes; }
                set { _PoolNonpagedBytes = value; }
            }

            [DataMember(Order = 3)]
            public long PoolPagedBytes
            {
                get { return _PoolPagedBytes; }
                set { _PoolPagedBytes = value; }
            }

            [DataMember(Order = 4)]
            public long PoolPagedResidentBytes
            {
                get { return _PoolPagedResidentBytes; }
                set { _PoolPagedResidentBytes = value; }
            }

            [DataMember(Order = 5)]
            public long CommittedBytes
            {
                get { return _CommittedBytes; }
                set { _CommittedBytes = value; }
            }

            [DataMember(Order = 6)]
            public long CommitLimit
            {
                get { return _CommitLimit; }
                set { _CommitLimit = value; }
            }

            [DataMember(Order = 7)]
            public long CacheBytes
            {
                get { return _CacheBytes; }
                set { _CacheBytes = value; }
            }

            [DataMember(Order = 8)]
            public double PageFaultsPersec
            {
                get { return _PageFaultsPersec; }
                set { _PageFaultsPersec = value; }
            }

            [DataMember(Order = 9)]
            public double PageReadsPersec
            {
                get { return _PageReadsPersec; }
                set { _PageReadsPersec = value; }
            }

            [DataMember(Order = 10)]
            public double CacheFaultsPersec
            {
                get { return _CacheFaultsPersec; }
                set { _CacheFaultsPersec = value; }
            }

            [DataMember(Order = 11)]
            public double TransitionFaultsPersec
            {
                get { return _TransitionFaultsPersec; }
                set { _TransitionFaultsPersec = value; }
            }

            [DataMember(Order = 12)]
            public double WriteCopiesPersec
            {
                get { return _WriteCopiesPersec; }
                set { _WriteCopiesPersec = value; }
            }
        }

        /// <summary>
        /// Holds default zeros until getPerfMemUsage runs, which replaces the whole struct.
        /// </summary>
        public PerfMemUsageStruct PerfMemUsageStr;

        private string _Error;
        public string Error
        {
            get { return _Error; }
            set { _Error = value; }
        }

        /// <summary>
        /// Both arguments should be snapshots from PerfMem.get, with the older one first. If they
        /// are swapped, the rates come out negative.
        /// </summary>
        public void getPerfMemUsage(PerfMem.PerfMemStruct old, PerfMem.PerfMemStruct new_)
        {
            PerfMemUsageStr = new PerfMemUsageStruct();
            // These are sizes at a point in time, so no difference is taken and the older snapshot
            // is not used.
            PerfMemUsageStr.AvailableBytes = new_.AvailableBytes; 
            PerfMemUsageStr.PoolNonpagedBytes = new_.PoolNonpagedBytes; 
            PerfMemUsageStr.PoolPagedBytes = new_.PoolPagedBytes; 
            PerfMemUsageStr.PoolPagedResidentBytes = new_.PoolPagedResidentBytes; 
            PerfMemUsageStr.CommittedBytes = new_.CommittedBytes; 
            PerfMemUsageStr.CommitLimit = new_.CommitLimit; 
            PerfMemUsageStr.CacheBytes = new_.CacheBytes;

            // The difference in 100-nanosecond units, converted to double so the divisions below
            // keep their fractions.
            double time_delta = (new_.Timestamp_Sys100NS - old.Timestamp_Sys100NS);
            // Samples taken at the same time give no rate: like 0/0, each is reported as 0.
            if (time_delta == 0)
                time_delta = Double.NaN;
            // For example, if PageFaultsPersec goes from 10,000 to 12,500 over 50,000,000 units (5
            // s), the result is 10,000,000 × 2,500 / 50,000,000 = 500 faults per second.
            PerfMemUsageStr.PageFaultsPersec = TimeSpan.TicksPerSecond * (new_.PageFaultsPersec - old.PageFaultsPersec) / time_delta;
            if (Double.IsNaN(PerfMemUsageStr.PageFaultsPersec))
                PerfMemUsageStr.PageFaultsPersec = 0;
            PerfMemUsageStr.PageReadsPersec = TimeSpan.TicksPerSecond * (new_.PageReadsPersec - old.PageReadsPersec) / time_delta;
            if (Double.IsNaN(PerfMemUsageStr.PageReadsPersec))
                PerfMemUsageStr.PageReadsPersec = 0;
            PerfMemUsageStr.CacheFaultsPersec = TimeSpan.TicksPerSecond * (new_.CacheFaultsPersec - old.CacheFaultsPersec) / time_delta;
            if (Double.IsNaN(PerfMemUsageStr.CacheFaultsPersec))
                PerfMemUsageStr.CacheFaultsPersec = 0;
            PerfMemUsageStr.TransitionFaultsPersec = TimeSpan.TicksPerSecond * (new_.TransitionFaultsPersec - old.TransitionFaultsPersec) / time_delta;
            if (Double.IsNaN(PerfMemUsageStr.TransitionFaultsPersec))
                PerfMemUsageStr.TransitionFaultsPersec = 0;
            PerfMemUsageStr.WriteCopiesPersec = TimeSpan.TicksPerSecond * (new_.WriteCopiesPersec - old.WriteCopiesPersec) / time_delta;
            if (Double.IsNaN(PerfMemUsageStr.WriteCopiesPersec))
                PerfMemUsageStr.WriteCopiesPersec = 0;
        }

        /// <summary>
        /// Set to true by getPerfMem after getPerfMemUsage returns. It stays false when sampling is
        /// skipped.
        /// </summary>
        public Boolean Result = false;
    }
}
