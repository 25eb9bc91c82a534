using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace galvozo.Tests
{
    // A machine of a test's own: a WMI repository, a registry folder and a temp folder, into which
    // galvozo.exe runs under mono as the README starts it.
    sealed class Sandbox
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "galvozo-test-" + Guid.NewGuid().ToString("N"));
        public readonly string Repository;

        public Sandbox()
        {
            Directory.CreateDirectory(Root);
            Repository = Path.Combine(Root, "wmi.xml");
        }

        // An instance of a WMI class from name/value pairs; a string[] value is a list property.
        public static XElement Wmi(string cls, params object[] properties)
        {
            var instance = new XElement(cls);
            for (int i = 0; i < properties.Length; i += 2)
                instance.Add(new XElement((string)properties[i], Content(properties[i + 1])));
            return instance;
        }

        // A value as both files hold it: its text, or a string[] as one <string> element an item.
        private static object Content(object value)
        {
            var list = value as string[];
            return list == null ? value : list.Select(v => new XElement("string", v));
        }

        public static XElement Service(string state)
        {
            return Wmi("Win32_Service", "Name", "Winmgmt", "State", state);
        }

        public void Write(params XElement[] instances)
        {
            new XElement("wmi", instances).Save(Repository);
        }

        // Points this test process's WMI stand-in at a repository holding the instances.
        public static void UseWmi(params XElement[] instances)
        {
            var sandbox = new Sandbox();
            sandbox.Write(instances);
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", sandbox.Repository);
        }

        // Writes a key of Mono's registry emulation: HKLM under MONO_REGISTRY_PATH, HKCU under HOME.
        public void Key(bool machine, string key, params object[] values)
        {
            string store = machine ? Path.Combine(Root, "registry", "LocalMachine") : Path.Combine(Root, ".mono", "registry", "CurrentUser");
            string folder = Path.Combine(new[] { store }.Concat(key.ToLowerInvariant().Split('\\')).ToArray());
            var xml = new XElement("values");
            for (int i = 0; i < values.Length; i += 2)
            {
                object value = values[i + 1];
                string type = value is int ? "int" : value is string[] ? "string-array" : "string";
                xml.Add(new XElement("value", new XAttribute("name", values[i]), new XAttribute("type", type), Content(value)));
            }
            Directory.CreateDirectory(folder);
            xml.Save(Path.Combine(folder, "values.xml"));
        }

        // The program's own log, as Main opens it.
        public static LogWriter OpenLog()
        {
            var log = new LogWriter();
            log.Init();
            return log;
        }

        public string Log
        {
            get { return File.ReadAllText(Path.Combine(Root, "galvozo.log")); }
        }

        // Runs galvozo.exe; without the command stand-ins on PATH, PerfInfo fails at once.
        public JObject Start(bool commandStandIns)
        {
            string exe = typeof(SystemInfo).Assembly.Location;
            var start = new ProcessStartInfo("mono", "\"" + exe + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["WMI_REPOSITORY"] = Repository;
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Root, "registry");
            start.EnvironmentVariables["HOME"] = Root;
            start.EnvironmentVariables["TMPDIR"] = Root;
            if (!commandStandIns)
                start.EnvironmentVariables["PATH"] = string.Join(":", start.EnvironmentVariables["PATH"].Split(':')
                    .Where(folder => !File.Exists(Path.Combine(folder, "cmd.exe"))));
            using (var process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return JObject.Parse(output);
            }
        }
    }
}
