using System.IO;
using System.Linq;
using Xunit;

namespace galvozo.Tests
{
    // The WMI path of the inventory jobs, each get called as Main calls it.
    public class InventoryTests
    {
        [Fact]
        public void A_property_that_wont_convert_is_logged_and_left_zero()
        {
            // MaxClockSpeed holds text that cannot become a number while the other three
            // properties convert, so exactly one conversion fails.
            Sandbox.UseWmi(Sandbox.Wmi("Win32_Processor", "Name", "Wmi CPU", "NumberOfCores", "6", "MaxClockSpeed", "abc", "ThreadCount", "12"));
            // The log lives in the real temp folder and every in-process run shares it, so the
            // test records its length now and later checks only that it grew.
            string logFile = Path.GetTempPath() + "galvozo.log";
            long logged = File.Exists(logFile) ? new FileInfo(logFile).Length : 0;
            var cpu = new CpuInfo();

            cpu.get(Sandbox.OpenLog(), true);

            CpuInfo.CpuInfoStruct record = cpu.CpuInfoList.Single();
            // The failed property keeps the numeric default of 0, and the collector still reports
            // Result true.
            Assert.Equal(0, record.MaxClockSpeed);
            Assert.Equal("Wmi CPU", record.Name);
            Assert.Equal(6, record.NumberOfCores);
            Assert.Equal(12, record.ThreadCount);
            Assert.True(cpu.Result);
            Assert.True(new FileInfo(logFile).Length > logged);
        }

        [Fact]
        public void Network_lists_every_adapter_and_configuration()
        {
            // The second adapter has no Availability and the second configuration has no
            // IPAddress, which shows what absent properties turn into.
            Sandbox.UseWmi(
                Sandbox.Wmi("Win32_NetworkAdapter", "Description", "Ethernet", "MACAddress", "00:1B:21:3A:4F:10", "Availability", "3", "InterfaceIndex", "7"),
                Sandbox.Wmi("Win32_NetworkAdapter", "Description", "WAN Miniport", "InterfaceIndex", "4"),
                Sandbox.Wmi("Win32_NetworkAdapterConfiguration", "IPAddress", new[] { "192.0.2.15", "fe80::1" }, "IPSubnet", new[] { "255.255.255.0", "64" },
                    "IPEnabled", "TRUE", "DHCPEnabled", "FALSE", "DNSEnabledForWINSResolution", "true", "DNSDomainSuffixSearchOrder", new[] { "example.local" },
                    "DNSServerSearchOrder", new[] { "192.0.2.53", "192.0.2.54" }, "InterfaceIndex", "7"),
                Sandbox.Wmi("Win32_NetworkAdapterConfiguration", "IPEnabled", "FALSE", "DHCPEnabled", "TRUE", "InterfaceIndex", "4"));
            var net = new NetInfo();

            net.get(Sandbox.OpenLog(), true);

            // One record holds all adapters and all configurations, each list in repository order.
            NetInfo.NetInfoStruct found = net.NetInfoList.Single();
            // The WAN adapter's missing Availability comes out as 0.
            Assert.Equal(new[] { "Ethernet:3:7", "WAN Miniport:0:4" }, found.Nic.Select(n => n.Description + ":" + n.Availability + ":" + n.InterfaceIndex));
            NetInfo.NetworkStruct first = found.Network[0], second = found.Network[1];
            Assert.Equal(new[] { "192.0.2.15", "fe80::1" }, first.IPAddress);
            Assert.Equal(new[] { "255.255.255.0", "64" }, first.IPSubnet);
            Assert.Equal(new[] { "example.local" }, first.DNSDomainSuffixSearchOrder);
            Assert.Equal(new[] { "192.0.2.53", "192.0.2.54" }, first.DNSServerSearchOrder);
            Assert.True(first.IPEnabled && !first.DHCPEnabled && first.DNSEnabledForWINSResolution);
            Assert.True(!second.IPEnabled && second.DHCPEnabled);
            // An absent list property stays null instead of becoming an empty array.
            Assert.Null(second.IPAddress);
            Assert.Equal(4, second.InterfaceIndex);
        }

        [Fact]
        public void Disk_drives_with_size_and_partitions()
        {
            // Both sizes exceed the int range (512105932800 is above 2147483647), so Size must
            // survive as a 64-bit value.
            Sandbox.UseWmi(
                Sandbox.Wmi("Win32_DiskDrive", "Model", "SSD", "Size", "512105932800", "Partitions", "3", "DeviceID", @"\\.\PHYSICALDRIVE0"),
                Sandbox.Wmi("Win32_DiskDrive", "Model", "HDD", "Size", "1000202273280", "Partitions", "1", "DeviceID", @"\\.\PHYSICALDRIVE1"));
            var disks = new DiskInfo();

            disks.get(Sandbox.OpenLog(), true);

            Assert.Equal(new[] { @"SSD:512105932800:3:\\.\PHYSICALDRIVE0", @"HDD:1000202273280:1:\\.\PHYSICALDRIVE1" },
                disks.DiskInfoList.Select(d => d.Model + ":" + d.Size + ":" + d.Partitions + ":" + d.DeviceID));
        }

        [Fact]
        public void Accounts_are_the_local_ones_only()
        {
            Sandbox.UseWmi(
                Sandbox.Wmi("Win32_UserAccount", "Name", "Administrator", "LocalAccount", "TRUE", "AccountType", "512", "Sid", "S-1-5-21-1-500"),
                Sandbox.Wmi("Win32_UserAccount", "Name", "jdoe", "LocalAccount", "FALSE", "AccountType", "512"),
                Sandbox.Wmi("Win32_UserAccount", "Name", "operator", "LocalAccount", "TRUE", "AccountType", "512"));
            var accounts = new AccountInfo();

            accounts.get(Sandbox.OpenLog(), true);

            Assert.Equal(new[] { "Administrator", "operator" }, accounts.AccountInfoList.Select(a => a.Name));
            Assert.All(accounts.AccountInfoList, a => Assert.True(a.LocalAccount));
            Assert.Equal("S-1-5-21-1-500", accounts.AccountInfoList[0].Sid);
            Assert.Equal(512, accounts.AccountInfoList[0].AccountType);
        }
    }
}
