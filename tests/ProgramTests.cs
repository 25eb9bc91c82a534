/*
 * Launches galvozo.exe under mono inside a Sandbox that has its own WMI repository, registry
 * folders, HOME and temp folder, then parses the one JSON document the program prints on standard
 * output. One test feeds every section from a running Winmgmt. The others leave Winmgmt stopped,
 * paused, absent or unreachable, and check which sections then come from the registry and which
 * are left out. The assembly attribute below turns off parallel runs for every test class, because
 * several tests change the process-wide WMI_REPOSITORY variable.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace galvozo.Tests
{
    // galvozo.exe as the README starts it: the Winmgmt check, the registry fallbacks and the JSON.
    public class ProgramTests
    {
        private const string CurrentVersion = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

        /// <summary>
        /// Builds a machine whose HKLM holds every registry fallback these tests read, with no WMI
        /// repository; each caller decides whether to write one.
        /// </summary>
        private static Sandbox RegistryMachine()
        {
            var machine = new Sandbox();
            machine.Key(true, @"HARDWARE\DESCRIPTION\System\BIOS", "BIOSVersion", "REG - 1.07", "BIOSVendor", "Registry Vendor", "BIOSReleaseDate", "03/14/2024");
            machine.Key(true, @"HARDWARE\DESCRIPTION\System", "SystemBiosVersion", new[] { "REG - 1.07", "BIOS Date: 03/14/24" });
            machine.Key(true, @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "Hostname", "reg-host", "Domain", "reg.local");
            machine.Key(true, CurrentVersion, "CurrentBuildNumber", "19045", "UBR", 3803, "ProductName", "Windows 10 Pro", "SystemRoot", @"C:\Windows");
            // The locale is stored as hex text under the empty value name; 0x409 is 1033, the
            // number the OS section later reports.
            machine.Key(true, @"SYSTEM\ControlSet001\Control\Nls\Locale", "", "00000409");
            machine.Key(true, @"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "Identifier", "Intel64 Family 6", "ProcessorNameString", "Registry CPU");
            return machine;
        }

        [Fact]
        public void Prints_one_json_document_from_wmi_and_the_registry()
        {
            var machine = new Sandbox();
            // Only UBR comes from the registry here; the build number 19045 comes from WMI, and
            // the two are joined as "19045.3803".
            machine.Key(true, CurrentVersion, "UBR", 3803);
            machine.Key(true, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\App", "DisplayName", "App", "Publisher", "Vendor", "DisplayVersion", "1.0");
            // Winmgmt is Running, so every WMI section is read, and one instance per class is
            // enough for each section to appear.
            machine.Write(Sandbox.Service("Running"),
                Sandbox.Wmi("Win32_BIOS", "BIOSVersion", new[] { "WMI - 1" }, "Manufacturer", "Wmi Vendor"),
                Sandbox.Wmi("Win32_ComputerSystem", "Name", "WMI-HOST", "TotalPhysicalMemory", "17179869184"),
                Sandbox.Wmi("Win32_OperatingSystem", "BuildNumber", "19045", "Locale", "0409", "Caption", "Windows 10"),
                Sandbox.Wmi("Win32_Processor", "Name", "Wmi CPU", "NumberOfCores", "6"),
                Sandbox.Wmi("Win32_NetworkAdapter", "Description", "Ethernet"),
                Sandbox.Wmi("Win32_NetworkAdapterConfiguration", "IPAddress", new[] { "192.0.2.15" }, "IPEnabled", "TRUE", "Description", "Realtek \"Gaming\" 2.5GbE"),
                Sandbox.Wmi("Win32_DiskDrive", "Model", "SSD", "Size", "512105932800"),
                Sandbox.Wmi("Win32_UserAccount", "Name", "Administrator", "LocalAccount", "TRUE"),
                Sandbox.Wmi("Win32_PerfRawData_PerfOS_Memory", "AvailableBytes", "8589934592"),
                Sandbox.Wmi("Win32_PerfRawData_PerfProc_Process", "IDProcess", "1204", "Name", "explorer"),
                Sandbox.Wmi("Win32_PerfRawData_PerfDisk_LogicalDisk", "Name", "C:", "FreeMegabytes", "205210"),
                Sandbox.Wmi("Win32_Volume", "DeviceID", @"\\?\Volume{4c1b}", "Name", @"C:\"));

            JObject json = machine.Start(true);

            Assert.Equal("Wmi Vendor", (string)json["BiosInfo"]["Manufacturer"]);
            // A list property is printed as brace-enclosed, quoted, comma-joined text, here with
            // one item.
            Assert.Equal("{\"WMI - 1\"}", (string)json["BiosInfo"]["BIOSVersion"]);
            Assert.Equal(17179869184, (long)json["MachineInfo"]["TotalPhysicalMemory"]);
            Assert.Equal("19045.3803", (string)json["OsInfo"]["FullBuildNumber"]);
            // WMI's Locale "0409" is read as hex: 0x409 = 1033.
            Assert.Equal(1033, (int)json["OsInfo"]["Locale"]);
            Assert.Equal(6, (int)json["CpuInfo"]["CpuList"][0]["NumberOfCores"]);
            Assert.Equal("Ethernet", (string)json["NetInfo"]["NicList"][0]["Description"]);
            Assert.Equal("192.0.2.15", (string)json["NetInfo"]["NetworkList"][0]["IPAddress"][0]);
            // The quotes inside this description must come back intact, which needs them escaped
            // in the JSON output.
            Assert.Equal("Realtek \"Gaming\" 2.5GbE", (string)json["NetInfo"]["NetworkList"][0]["Description"]);
            Assert.Equal("SSD", (string)json["DiskInfo"]["DiskList"][0]["Model"]);
            Assert.Equal("Administrator", (string)json["AccountInfo"]["AccountList"][0]["Name"]);
            Assert.Equal("App", (string)json["InstalledProductInfo"]["ProductList"].Single()["Name"]);
            Assert.Equal(6, json["PerfInfo"]["Data"].Count());
            Assert.Equal(8589934592, (long)json["PerfInfoEx"]["Memory"]["MemUsage"]["AvailableBytes"]);
            Assert.Equal("explorer", (string)json["PerfInfoEx"]["Process"]["ProcessUsage"].Single()["Name"]);
            Assert.Equal(205210, (long)json["PerfInfoEx"]["Disk"]["DiskUsage"].Single()["FreeMegabytes"]);
            Assert.Equal(@"\Device\Volume{4c1b}", (string)json["VolumesInfo"]["Volumes"].Single()["DeviceName"]);
        }

        /// <summary>
        /// Each state other than Running, and a service list without Winmgmt, must be logged and
        /// must leave the WMI-only sections out of the document.
        /// </summary>
        [Theory]
        [InlineData("Stopped", "Winmgmt is stopped")]
        [InlineData("Paused", "Winmgmt is paused")]
        [InlineData("Pause Pending", "Winmgmt is paused")]
        [InlineData(null, "Winmgmt not found")]
        public void Without_a_running_winmgmt_only_the_registry_is_read(string state, string logged)
        {
            Sandbox machine = RegistryMachine();
            // In the not-found case the repository still lists one service, Spooler, so the
            // service lookup works but finds no Winmgmt.
            machine.Write(state == null ? Sandbox.Wmi("Win32_Service", "Name", "Spooler", "State", "Running") : Sandbox.Service(state),
                Sandbox.Wmi("Win32_BIOS", "Manufacturer", "Wmi Vendor"),
                Sandbox.Wmi("Win32_NetworkAdapter", "Description", "Ethernet"),
                Sandbox.Wmi("Win32_PerfRawData_PerfOS_Memory", "AvailableBytes", "1"));

            JObject json = machine.Start(false);

            Assert.Contains(logged, machine.Log);
            // The repository's BIOS instance names Wmi Vendor, so getting the registry's vendor
            // shows WMI was not read.
            Assert.Equal("Registry Vendor", (string)json["BiosInfo"]["Manufacturer"]);
            Assert.Equal("reg-host", (string)json["MachineInfo"]["Name"]);
            Assert.Equal("Windows 10 Pro", (string)json["OsInfo"]["Caption"]);
            Assert.Equal("Registry CPU", (string)json["CpuInfo"]["CpuList"][0]["Name"]);
            // These sections have no registry source, so each one must be missing from the
            // document.
            foreach (string section in new[] { "NetInfo", "DiskInfo", "AccountInfo", "PerfInfoEx", "PerfInfo" })
                Assert.Null(json[section]);
        }

        [Fact]
        public void Unreachable_wmi_falls_back_to_the_registry()
        {
            Sandbox machine = RegistryMachine();

            JObject json = machine.Start(false);

            // With the Winmgmt check itself failing, the program logs that it assumes WMI is
            // present, and the sections below still come from the registry.
            Assert.Contains("Assuming wmi is present", machine.Log);
            JToken bios = json["BiosInfo"];
            // BIOSVersion is the SystemBiosVersion multi-string in list form, while Version is the
            // BIOS key's single BIOSVersion value.
            Assert.Equal("{\"REG - 1.07\",\"BIOS Date: 03/14/24\"}", (string)bios["BIOSVersion"]);
            Assert.Equal("REG - 1.07", (string)bios["Version"]);
            Assert.Equal("03/14/2024", (string)bios["ReleaseDate"]);
            Assert.Equal("reg.local", (string)json["MachineInfo"]["Domain"]);
            JToken os = json["OsInfo"];
            Assert.Equal(19045, (int)os["BuildNumber"]);
            // CurrentBuildNumber 19045 and UBR 3803 are joined with a dot.
            Assert.Equal("19045.3803", (string)os["FullBuildNumber"]);
            Assert.Equal(1033, (int)os["Locale"]);
            Assert.Equal(@"C:\Windows", (string)os["WindowsDirectory"]);
            // The CPU's Description comes from the processor key's Identifier value.
            Assert.Equal("Intel64 Family 6", (string)json["CpuInfo"]["CpuList"].Single()["Description"]);
            Assert.Null(json["NetInfo"]);
        }

        /// <summary>
        /// With no SystemBiosVersion value the list prints as "{}", and the document is still
        /// produced.
        /// </summary>
        [Fact]
        public void A_bios_key_without_a_version_list_still_gives_the_document()
        {
            var machine = new Sandbox();
            machine.Write(Sandbox.Service("Stopped"));
            machine.Key(true, @"HARDWARE\DESCRIPTION\System\BIOS", "BIOSVersion", "REG - 1.07");

            JObject json = machine.Start(false);

            Assert.Equal("{}", (string)json["BiosInfo"]["BIOSVersion"]);
            Assert.Equal("REG - 1.07", (string)json["BiosInfo"]["Version"]);
        }

        /// <summary>
        /// Products come from HKLM's Uninstall key, its WOW6432Node twin and HKCU's Uninstall key.
        /// A key without DisplayName is skipped, and a product repeated with the same name, vendor
        /// and version is listed once.
        /// </summary>
        [Fact]
        public void Installed_products_come_once_from_every_uninstall_key()
        {
            var machine = new Sandbox();
            machine.Write(Sandbox.Service("Stopped"));
            const string uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
            machine.Key(true, uninstall + "A", "DisplayName", "Alpha", "Publisher", "Vendor", "DisplayVersion", "1.0");
            machine.Key(true, uninstall + "B", "DisplayName", "Beta");
            // C has no DisplayName, so it yields no product.
            machine.Key(true, uninstall + "C", "Publisher", "Vendor", "DisplayVersion", "3.0");
            // A32 repeats A's name, vendor and version, and must not add a second Alpha.
            machine.Key(true, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\A32", "DisplayName", "Alpha", "Publisher", "Vendor", "DisplayVersion", "1.0");
            machine.Key(true, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\D", "DisplayName", "Delta", "Publisher", "Vendor", "DisplayVersion", "4.0");
            // false writes under HOME's .mono folder, which is Mono's HKCU store.
            machine.Key(false, uninstall + "E", "DisplayName", "Echo", "Publisher", "User Vendor", "DisplayVersion", "5.0");

            JObject json = machine.Start(false);

            // Sorting makes the check independent of the order in which the keys are enumerated.
            var products = json["InstalledProductInfo"]["ProductList"]
                .Select(p => (string)p["Name"] + ";" + (string)p["Vendor"] + ";" + (string)p["Version"] + ";" + (string)p["Description"])
                .OrderBy(p => p);
            // A missing Publisher or DisplayVersion gives "Unknown", and Description repeats the
            // name.
            Assert.Equal(new[] { "Alpha;Vendor;1.0;Alpha", "Beta;Unknown;Unknown;Beta", "Delta;Vendor;4.0;Delta", "Echo;User Vendor;5.0;Echo" }, products);
        }
    }
}
