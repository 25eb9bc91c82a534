// Stand-in for Windows' WMI (System.Management), which Mono leaves unimplemented.
// The repository is one XML file: $WMI_REPOSITORY, else wmi.xml beside this assembly.
// Each element under the root is an instance named after its class; each child element is
// a property: its text, or a string[] of the texts of its own child elements.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private static readonly Regex Query = new Regex(
            @"^\s*select\s+\*\s+from\s+(\w+)(?:\s+where\s+(\w+)\s*=\s*['""]?(.*?)['""]?)?\s*$",
            RegexOptions.IgnoreCase);

        private readonly string query;

        public ManagementObjectSearcher(string query)
        {
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            Match m = Query.Match(query);
            string path = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
            if (string.IsNullOrEmpty(path))
                path = Path.Combine(Path.GetDirectoryName(typeof(ManagementObjectSearcher).Assembly.Location), "wmi.xml");
            // A missing or unreadable repository throws, as an unreachable WMI service does.
            XDocument repository = XDocument.Load(path);
            var found = new List<ManagementObject>();
            foreach (XElement instance in repository.Root.Elements())
            {
                if (!string.Equals(instance.Name.LocalName, m.Groups[1].Value, StringComparison.OrdinalIgnoreCase))
                    continue;
                var mo = new ManagementObject(instance);
                if (m.Groups[2].Success)
                {
                    object value = mo[m.Groups[2].Value];
                    if (value == null || !string.Equals(value.ToString(), m.Groups[3].Value, StringComparison.OrdinalIgnoreCase))
                        continue;
                }
                found.Add(mo);
            }
            return new ManagementObjectCollection(found);
        }
    }

    /// <summary>
    /// Unlike the System.Management collection, this one has no Count and is not IDisposable;
    /// foreach works on it only through GetEnumerator, MoveNext and Current.
    /// </summary>
    public class ManagementObjectCollection
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(objects);
        }

        public class ManagementObjectEnumerator
        {
            private readonly List<ManagementObject> objects;
            private int index = -1;

            internal ManagementObjectEnumerator(List<ManagementObject> objects)
            {
                this.objects = objects;
            }

            public ManagementObject Current
            {
                get { return objects[index]; }
            }

            public bool MoveNext()
            {
                return ++index < objects.Count;
            }
        }
    }

    public class ManagementObject
    {
        private readonly XElement instance;

        internal ManagementObject(XElement instance)
        {
            this.instance = instance;
        }

        public object this[string propertyName]
        {
            get
            {
                XElement property = instance.Elements().FirstOrDefault(
                    e => string.Equals(e.Name.LocalName, propertyName, StringComparison.OrdinalIgnoreCase));
                // A property the instance lacks gives null in this stub, where System.Management
                // throws a ManagementException.
                if (property == null)
                    return null;
                if (property.HasElements)
                    return property.Elements().Select(e => e.Value).ToArray();
                return property.Value;
            }
        }
    }

}
