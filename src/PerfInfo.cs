/*
 * Gathers diagnostics for the host. get runs six fixed console commands in turn through cmd.exe,
 * captures each one's standard output, and stores it gzip-compressed and Base64-encoded.
 * getPerfProcess, getPerfDisk and getPerfMem each take two snapshots 5 seconds apart and pass the
 * matching pairs to a usage class, which computes rates and sorts where it applies. Every one of
 * these methods blocks while it sleeps, so get takes at least 30 seconds and each sampling method
 * at least 5.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Management;
using System.ServiceProcess;
using System.Reflection;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Security.Cryptography;

namespace galvozo
{
    class PerfInfo
    {
        /// <summary>
        /// Holds one command's record. get fills Description and Output only.
        /// </summary>
        public struct CommandResult
        {
            private string _Description;
            private string _Output;
            private string _Error;

            public string Description
            {
                get { return _Description; }
                set { _Description = value; }
            }

            public string Output
            {
                get { return _Output; }
                set { _Output = value; }
            }

            public string Error
            {
                get { return _Error; }
                set { _Error = value; }
            }
        }

        public List<CommandResult> PerfInfoList;

        private string _Error;
        public string Error
        {
            get { return _Error; }
            set { _Error = value; }
        }

        public void get(LogWriter log)
        {
            try
            {
                PerfInfoList = new List<CommandResult>();
                string path = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                // The first two commands run gibepcli.exe from the folder of the running assembly,
                // which is quoted in case the path contains spaces. The others list filter-manager
                // filters and instances, then query services and drivers with sc. "/C" makes
                // cmd.exe run the command and exit.
                string[] cmd_list = { "/C \"" + path + "\\gibepcli.exe\" status", "/C \"" + path + "\\gibepcli.exe\" pooldump", "/C fltmc filters", "/C fltmc instances", "/C sc query", "/C sc query type= driver" };
                for (int i = 0; i < cmd_list.Length; i++)
                {
                    CommandResult result = new CommandResult();
                    Process p = new Process();
                    // Standard output can only be redirected when UseShellExecute is false.
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.RedirectStandardOutput = true;
                    p.StartInfo.RedirectStandardInput = true;
                    p.StartInfo.FileName = "cmd.exe";
                    p.StartInfo.Arguments = cmd_list[i];
                    // Process.Start returns a new Process object, so p is replaced by the running
                    // one.
                    p = Process.Start(p.StartInfo);

                    String strout = "";
                    // ReadToEnd consumes everything until the stream ends, so the body runs at
                    // most once. If there is no output, strout stays empty.
                    while (!p.StandardOutput.EndOfStream)
                        strout = p.StandardOutput.ReadToEnd();

                    // To read the output back, decode the Base64, gunzip the bytes, then decode
                    // them as UTF-8.
                    result.Output = Convert.ToBase64String(Compress(Encoding.UTF8.GetBytes(strout)));
                    // Quotes are stripped so the description reads as plain text.
                    result.Description = cmd_list[i].Replace("\"", "");
                    // Close releases the Process object without waiting for the command to exit.
                    p.Close();
                    PerfInfoList.Add(result);
                    // This 5-second pause also follows the last command, so the six commands take
                    // about 30 seconds of sleep in total.
                    Thread.Sleep(5000);
                }
                // Set only after all six commands finish. If any step throws, the catch logs the
                // message, Result stays false, and PerfInfoList keeps only the entries added so
                // far.
                Result = true;
            }
            catch (Exception e)
            {
                log.LogWrite("PerfInfo Exception: " + e.Message);
            }
        }

        public PerfProcessUsage getPerfProcess(LogWriter log, bool use_wmi)
        {
            PerfProcessUsage usage = new PerfProcessUsage();

            // When use_wmi is false, the method returns a fresh object whose PerfProcessUsageList
            // is null and whose Result is false.
            if(!use_wmi)
                return usage;

            //A process ID instance is removed at the end of the process's execution.
            //So we need to take a snapshot of all processes, compare it to the snapshot
            //taken 5 seconds earlier and process the result as long as instance 
            //exists in both snapshots

            PerfProcess pstart = new PerfProcess();
            pstart.get(log);
            Dictionary<string, PerfProcess.PerfProcessInfoStruct> old_perfprocessinfo_dict = pstart.PerfProcessInfoDict;
            Thread.Sleep(5000);

            PerfProcess pend = new PerfProcess();
            pend.get(log);
            Dictionary<string, PerfProcess.PerfProcessInfoStruct> new_perfprocessinfo_dict = pend.PerfProcessInfoDict;

            usage.PerfProcessUsageList = new List<PerfProcessUsage.PerfProcessUsageStruct>();
            Dictionary<string, PerfProcess.PerfProcessInfoStruct>.KeyCollection keys = new_perfprocessinfo_dict.Keys;
            foreach (string key in keys)
            {
                if (!old_perfprocessinfo_dict.ContainsKey(key))
                    continue;
                PerfProcess.PerfProcessInfoStruct p1 = old_perfprocessinfo_dict[key];
                PerfProcess.PerfProcessInfoStruct p2 = new_perfprocessinfo_dict[key];
                // Instances whose name contains "_Total" are skipped, so only individual processes
                // are kept.
                if (p2.Name.Contains("_Total"))
                {
                    continue;
                }
                usage.getPerfProcessUsage(p1, p2);
            }
            usage.PerfProcessUsageSort();
            usage.Result = true;
            return usage;
        }

        /// <summary>
        /// There is no use_wmi switch here, so disks are always sampled. Only keys present in both
        /// snapshots are paired. A disk that appears or disappears between the two snapshots is
        /// skipped.
        /// </summary>
        public PerfDiskUsage getPerfDisk(LogWriter log)
        {
            PerfDisk pstart = new PerfDisk();
            pstart.get(log);
            Dictionary<string, PerfDisk.PerfDiskStruct> old_perfdisk_dict = pstart.PerfDiskDict;
            Thread.Sleep(5000);
            PerfDisk pend = new PerfDisk();
            pend.get(log);
            Dictionary<string, PerfDisk.PerfDiskStruct> new_perfdisk_dict = pend.PerfDiskDict;
            PerfDiskUsage usage = new PerfDiskUsage();
            usage.PerfDiskUsageList = new List<PerfDiskUsage.PerfDiskUsageStruct>();
            Dictionary<string, PerfDisk.PerfDiskStruct>.KeyCollection keys = new_perfdisk_dict.Keys;
            foreach (string key in keys)
            {
                if (!old_perfdisk_dict.ContainsKey(key))
                    continue;
                PerfDisk.PerfDiskStruct p1 = old_perfdisk_dict[key];
                PerfDisk.PerfDiskStruct p2 = new_perfdisk_dict[key];
                // Aggregate "_Total" instances and names containing "HarddiskVolume" are excluded
                // before rates are computed.
                if (p2.Name.Contains("_Total") ||
                    p2.Name.Contains("HarddiskVolume"))
                {
                    continue;
                }
                usage.getPerfDiskUsage(p1, p2);
            }
            usage.PerfDiskUsageSort();
            usage.Result = true;
            return usage;
        }

        /// <summary>
        /// Memory has a single instance, so the two snapshots are compared directly without
        /// matching keys. When use_wmi is false, the result stays empty and Result stays false.
        /// </summary>
        public PerfMemUsage getPerfMem(LogWriter log, bool use_wmi)
        {
            PerfMemUsage usage = new PerfMemUsage();

            if (!use_wmi)
                return usage;

            PerfMem pstart = new PerfMem();
            pstart.get(log);
            PerfMem.PerfMemStruct old_perfmeminfo = pstart.PerfMemStr;
            Thread.Sleep(5000);

            PerfMem pend = new PerfMem();
            pend.get(log);
            PerfMem.PerfMemStruct new_perfmeminfo = pend.PerfMemStr;

            usage.getPerfMemUsage(old_perfmeminfo, new_perfmeminfo);
            usage.Result = true;
            return usage;
        }

        /// <summary>
        /// Compresses the data in memory with gzip and returns the compressed bytes.
        /// </summary>
        public byte[] Compress(byte[] data)
        {
            using (var compressedStream = new MemoryStream())
            {
                using (var stream = new MemoryStream(data))
                {
                    using (var zipStream = new System.IO.Compression.GZipStream(compressedStream, System.IO.Compression.CompressionMode.Compress))
                    {
                        CopyTo(stream, zipStream);
                    }
                }
                // This runs after zipStream is disposed, which writes out the final gzip block and
                // footer. MemoryStream.ToArray still works after the stream is closed.
                return compressedStream.ToArray();
            }
        }
        /// <summary>
        /// Copies src into dest in chunks of 4096 bytes until Read returns 0. Only cnt bytes are
        /// written, so a short final read adds no padding.
        /// </summary>
        public static void CopyTo(Stream src, Stream dest)
        {
            byte[] bytes = new byte[4096];

            int cnt;

            while ((cnt = src.Read(bytes, 0, bytes.Length)) != 0)
            {
                dest.Write(bytes, 0, cnt);
            }
        }

        public Boolean Result = false;
    }
}
