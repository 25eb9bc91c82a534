using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace galvozo.Tests
{
    // Usage rates, the diagnostic commands and the volume list, called as Main calls them.
    public class UsageTests
    {
        /// <summary>
        /// Builds one raw memory snapshot; PageReadsPersec is always half of PageFaultsPersec, so a
        /// single delta checks both rates.
        /// </summary>
        private static XElement Memory(long timestamp, long pageFaults, long available)
        {
            return Sandbox.Wmi("Win32_PerfRawData_PerfOS_Memory", "Timestamp_Sys100NS", timestamp, "PageFaultsPersec", pageFaults,
                "PageReadsPersec", pageFaults / 2, "AvailableBytes", available);
        }

        /// <summary>
        /// Builds one raw process snapshot; PercentUserTime is a quarter of PercentProcessorTime,
        /// and WorkingSet equals IOReadBytesPersec.
        /// </summary>
        private static XElement Process(int id, string name, long timestamp, long processorTime, long readBytes)
        {
            return Sandbox.Wmi("Win32_PerfRawData_PerfProc_Process", "IDProcess", id, "Name", name, "Timestamp_Sys100NS", timestamp,
                "PercentProcessorTime", processorTime, "PercentUserTime", processorTime / 4, "IOReadBytesPersec", readBytes, "WorkingSet", readBytes);
        }

        [Fact]
        public async Task Memory_and_process_rates_come_from_two_snapshots()
        {
            // Timestamps count 100-ns units, so dt = 50000000 puts 5 seconds between snapshots.
            const long t0 = 133790000000000000, dt = 50000000;
            var sandbox = new Sandbox();
            // This is set before the first Write, so the very first memory query already reads
            // this repository.
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", sandbox.Repository);
            sandbox.Write(Memory(t0, 1000, 100));
            var perfinfo = new PerfInfo();
            var clock = Stopwatch.StartNew();
            // Memory collection, then process collection, run in sequence on another task, so this
            // method can swap the repository between their queries.
            var run = Task.Run(() => (perfinfo.getPerfMem(Sandbox.OpenLog(), true), perfinfo.getPerfProcess(Sandbox.OpenLog(), true)));
            // Queries come at about 0 s (memory), 5 s (memory, processes) and 10 s (processes).
            await Task.Delay(2500);
            // At about 2.5 s, between the two memory queries, this writes the second memory
            // snapshot and the first process snapshot.
            sandbox.Write(Memory(t0 + dt, 1500, 200),
                Process(4, "System", t0, 0, 0), Process(1204, "explorer", t0, 0, 0), Process(0, "_Total", t0, 0, 0));
            // Waits until 7.5 s after the start, however long the first delay overran, which lands
            // between the two process queries.
            await Task.Delay((int)Math.Max(0, 7500 - clock.ElapsedMilliseconds));
            // _Total must be left out of the result, and "new", which the first process snapshot
            // lacks, gets no entry.
            sandbox.Write(Process(4, "System", t0 + dt, 5000000, 1000), Process(1204, "explorer", t0 + dt, 20000000, 3000),
                Process(0, "_Total", t0 + dt, 99000000, 0), Process(9999, "new", t0 + dt, 90000000, 0));
            var (mem, proc) = await run;

            Assert.True(mem.Result && proc.Result);
            Assert.Equal(200, mem.PerfMemUsageStr.AvailableBytes);
            // Rate = delta × 10000000 / timestamp delta: 500 faults over 5 s give 100 per second,
            // and 250 page reads give 50.
            Assert.Equal(10000000.0 * 500 / dt, mem.PerfMemUsageStr.PageFaultsPersec, 6);
            Assert.Equal(10000000.0 * 250 / dt, mem.PerfMemUsageStr.PageReadsPersec, 6);
            Assert.Equal(new[] { "explorer", "System" }, proc.PerfProcessUsageList.Select(p => p.Name));
            PerfProcessUsage.PerfProcessUsageStruct explorer = proc.PerfProcessUsageList[0];
            Assert.Equal(1204, explorer.ProcessId);
            // Processor percent = 100 × delta / timestamp delta / processor count: 20000000 over
            // 50000000 gives 40, then divided by the core count.
            Assert.Equal(100.0 * 20000000 / dt / Environment.ProcessorCount, explorer.PercentProcessorTime, 6);
            Assert.Equal(100.0 * 5000000 / dt / Environment.ProcessorCount, explorer.PercentUserTime, 6);
            // 3000 bytes over 5 s give 600 per second, while WorkingSet is simply the second
            // snapshot's value.
            Assert.Equal(10000000.0 * 3000 / dt, explorer.IOReadBytesPersec, 6);
            Assert.Equal(3000, explorer.WorkingSet);
        }

        [Fact]
        public void Disk_usage_lists_each_logical_disk()
        {
            // The _Total instance must not appear in the resulting list.
            Sandbox.UseWmi(
                Sandbox.Wmi("Win32_PerfRawData_PerfDisk_LogicalDisk", "Name", "C:", "FreeMegabytes", "205210", "PercentFreeSpace", "205210", "PercentFreeSpace_Base", "487566"),
                Sandbox.Wmi("Win32_PerfRawData_PerfDisk_LogicalDisk", "Name", "D:", "FreeMegabytes", "715000", "PercentFreeSpace", "715000", "PercentFreeSpace_Base", "953867"),
                Sandbox.Wmi("Win32_PerfRawData_PerfDisk_LogicalDisk", "Name", "_Total", "FreeMegabytes", "920210", "PercentFreeSpace", "920210", "PercentFreeSpace_Base", "1441433"));

            PerfDiskUsage usage = new PerfInfo().getPerfDisk(Sandbox.OpenLog());

            Assert.True(usage.Result);
            // Sorting makes the check independent of list order.
            Assert.Equal(new[] { "C:", "D:" }, usage.PerfDiskUsageList.Select(d => d.Name).OrderBy(n => n));
            PerfDiskUsage.PerfDiskUsageStruct c = usage.PerfDiskUsageList.Single(d => d.Name == "C:");
            Assert.Equal(205210, c.FreeMegabytes);
            // Free space percent = 100 × PercentFreeSpace / PercentFreeSpace_Base: 205210 over
            // 487566 gives about 42.09.
            Assert.Equal(100.0 * 205210 / 487566, c.PercentFreeSpace, 6);
            Assert.Equal(100.0 * 715000 / 953867, usage.PerfDiskUsageList.Single(d => d.Name == "D:").PercentFreeSpace, 6);
        }

        [Fact]
        public void Diagnostic_commands_are_kept_compressed_in_order()
        {
            string folder = Path.GetDirectoryName(typeof(PerfInfo).Assembly.Location);
            var perfinfo = new PerfInfo();

            perfinfo.get(Sandbox.OpenLog());

            Assert.True(perfinfo.Result);
            // Each record's Description is the cmd argument line, and gibepcli.exe is addressed in
            // the assembly's folder with a backslash.
            var expected = new[]
            {
                new[] { "/C " + folder + @"\gibepcli.exe status", "gibepcli status: no agent driver on this machine\n" },
                new[] { "/C " + folder + @"\gibepcli.exe pooldump", "gibepcli pooldump: no agent driver on this machine\n" },
                new[] { "/C fltmc filters", "fltmc filters: no filter manager on this machine\n" },
                new[] { "/C fltmc instances", "fltmc instances: no filter manager on this machine\n" },
                new[] { "/C sc query", "sc query: no service control manager on this machine\n" },
                new[] { "/C sc query type= driver", "sc query type= driver: no service control manager on this machine\n" },
            };
            Assert.Equal(expected.Select(e => e[0]), perfinfo.PerfInfoList.Select(r => r.Description));
            Assert.Equal(expected.Select(e => e[1]), perfinfo.PerfInfoList.Select(r => Decompress(r.Output)));
        }

        /// <summary>
        /// Reverses the stored form: base64 text to gzip bytes, then to ASCII output.
        /// </summary>
        private static string Decompress(string output)
        {
            using (var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(output)), CompressionMode.Decompress))
            using (var reader = new StreamReader(gzip, Encoding.ASCII))
                return reader.ReadToEnd();
        }

        [Fact]
        public void Volumes_carry_serial_paths_and_device_names()
        {
            // The second volume's Name is its own GUID path, not a drive letter.
            Sandbox.UseWmi(
                Sandbox.Wmi("Win32_Volume", "DeviceID", @"\\?\Volume{4c1b}", "FileSystem", "NTFS", "SerialNumber", "3564158634", "Name", @"C:\"),
                Sandbox.Wmi("Win32_Volume", "DeviceID", @"\\?\Volume{9b2e}", "FileSystem", "FAT32", "SerialNumber", "255", "Name", @"\\?\Volume{9b2e}\"));
            var volumes = new VolumesInfo();

            volumes.get(Sandbox.OpenLog());

            // SerialNumber becomes uppercase hex without padding: 3564158634 is D470BEAA, and 255
            // is FF.
            Assert.Equal(new[] { "D470BEAA", "FF" }, volumes.VolumesInfoList.Select(v => v.SerialNumber));
            Assert.Equal(new[] { @"C:\" }, volumes.VolumesInfoList[0].Paths);
            // A volume whose Name is its GUID path gets no Paths.
            Assert.Empty(volumes.VolumesInfoList[1].Paths);
            Assert.Equal(new[] { @"\\?\Volume{4c1b}", @"\\?\Volume{9b2e}" }, volumes.VolumesInfoList.Select(v => v.VolumeName));
            // DeviceName replaces DeviceID's \\?\ prefix with \Device\.
            Assert.Equal(new[] { @"\Device\Volume{4c1b}", @"\Device\Volume{9b2e}" }, volumes.VolumesInfoList.Select(v => v.DeviceName));
            Assert.Equal("FAT32", volumes.VolumesInfoList[1].FileSystem);
        }
    }
}
