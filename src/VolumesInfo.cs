/*
 * Lists the volumes reported by WMI class Win32_Volume in VolumesInfoList, one struct per volume
 * with its file system, serial number and drive path. For each volume it also starts gibepcli.exe
 * from the running assembly's directory with the argument volumeinfo and the volume's DeviceID,
 * and takes the device name from the first line that program prints. If the program fails, the
 * message goes into that volume's own Error and the volume is still listed; a failure of the query
 * itself is only logged.
 */
using System;
using System.Management;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
namespace galvozo
{
    class VolumesInfo
    {
        /// <summary>
        /// Properties left unset stay null; get gives Paths a list for every volume, possibly an
        /// empty one.
        /// </summary>
        public struct VolumesInfoStruct
        {
            private string _VolumeName;
            public string VolumeName
            {
                get { return _VolumeName; }
                set { _VolumeName = value; }
            }
            private string _DeviceName;
            public string DeviceName
            {
                get { return _DeviceName; }
                set { _DeviceName = value; }
            }
            private string _FileSystem;
            public string FileSystem
            {
                get { return _FileSystem; }
                set { _FileSystem = value; }
            }
            private string _SerialNumber;
            public string SerialNumber
            {
                get { return _SerialNumber; }
                set { _SerialNumber = value; }
            }
            private List<string> _Paths;
            public List<string> Paths
            {
                get { return _Paths; }
                set { _Paths = value; }
            }
            private string _Error;
            public string Error
            {
                get { return _Error; }
                set { _Error = value; }
            }
        }
        public List<VolumesInfoStruct> VolumesInfoList;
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
                // A new list is assigned on each call, so a failed query leaves only the volumes
                // read before the failure.
                VolumesInfoList = new List<VolumesInfoStruct>();
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_Volume");
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    VolumesInfoStruct volumesInfo = new VolumesInfoStruct();
                    volumesInfo.Paths = new List<string>();
                    // Stays an empty string when WMI gives no DeviceID, so the program is then run
                    // with just volumeinfo and a trailing space.
                    string deviceId = "";
                    if (queryObj["DeviceID"] != null) deviceId = queryObj["DeviceID"].ToString();
                    if (queryObj["FileSystem"] != null) volumesInfo.FileSystem = queryObj["FileSystem"].ToString();
                    // Shown as uppercase hex without padding, so 305419896 becomes 12345678. This
                    // conversion is outside the inner try, so a bad value skips the remaining
                    // volumes through the outer catch.
                    if (queryObj["SerialNumber"] != null) { Int64 sno = Convert.ToInt64(queryObj["SerialNumber"]); volumesInfo.SerialNumber = sno.ToString("X"); }
                    // Names containing Volume, such as the GUID paths of volumes with no drive
                    // letter, are not added, so such a volume has an empty Paths list.
                    if (queryObj["Name"] != null && !queryObj["Name"].ToString().Contains("Volume"))
                    {
                        volumesInfo.Paths.Add(queryObj["Name"].ToString());
                    }
                    try
                    {
                        string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                        string fileName = path + "\\" + "gibepcli.exe";
                        string arguments = "volumeinfo " + deviceId;
                        Process process = new Process();
                        process.StartInfo.UseShellExecute = false;
                        process.StartInfo.RedirectStandardOutput = true;
                        process.StartInfo.RedirectStandardInput = true;
                        process.StartInfo.FileName = fileName;
                        process.StartInfo.Arguments = arguments;
                        process = Process.Start(process.StartInfo);
                        // Only the first output line is used, because the break below ends the
                        // loop after it; with no output at all, DeviceName and VolumeName stay
                        // null.
                        while (!process.StandardOutput.EndOfStream)
                        {
                            string line = process.StandardOutput.ReadLine();

                            bool deviceNameStarted = false;
                            List<char> deviceNameChars = new List<char>();
                            // Keeps every character from the first backslash onward and drops NUL
                            // characters, so "x: \A\B" followed by NULs becomes "\A\B"; a line
                            // with no backslash gives an empty DeviceName.
                            for (int i = 0; i < line.Length; i++)
                            {
                                if (line[i] == '\\')
                                {
                                    deviceNameStarted = true;
                                }
                                if (deviceNameStarted && line[i] != '\0') deviceNameChars.Add(line[i]);
                            }

                            volumesInfo.DeviceName = new string(deviceNameChars.ToArray());
                            volumesInfo.VolumeName = deviceId;
                            break;
                        }
                        process.Close();
                    }
                    catch (Exception e)
                    {
                        // Catches a missing or failing executable; the volume is still added below
                        // with this message.
                        volumesInfo.Error = e.Message;
                    }
                    VolumesInfoList.Add(volumesInfo);
                }
            }
            catch (Exception e)
            {
                log.LogWrite("Volume Exception: " + e.Message);
            }
        }
    }
}
