/*
 * Writes the collected system information to standard output as one JSON object, piece by piece
 * rather than building it in memory. Serialize opens the object, calls one writer per section in a
 * fixed order and then closes it. Sections are produced in two ways: DataContractJsonSerializer
 * turns whole structs into text through a memory stream, or reflection (SerializeStruct,
 * SerializeStructProperty, SerializeList) writes "name":value pairs directly. Most sections are
 * left out when their Result is false, and each section that is written ends with a comma.
 * VolumesInfo comes last, is always written and closes without a comma, so the object never ends
 * in a dangling comma.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;

namespace galvozo
{
    internal class JsonSerialize
    {
        // A string as it stands inside JSON quotes: backslashes, quotes and control characters escaped.
        private static string Escape(object value)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char ch in Convert.ToString(value)) {
                if (ch == '\\' || ch == '"')
                    sb.Append('\\').Append(ch);
                else if (ch < ' ')
                    sb.AppendFormat("\\u{0:x4}", (int)ch);
                else
                    sb.Append(ch);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Looks up one public property by name and writes it as a "name":value pair. Type names
        /// containing "String" are quoted and escaped; every other type is written unquoted in its
        /// ToString form. When last is false a comma follows, and every caller here passes true
        /// because Error is the final member of its section.
        /// </summary>
        private void SerializeStructProperty(object obj, Type t, string propertyName, bool last)
        {

            Console.OutputEncoding = new UTF8Encoding(false);

            PropertyInfo prop = t.GetProperty(propertyName);
            string propertyType = prop.PropertyType.Name;
            if (!propertyType.Contains("String"))
                Console.Write("\"{0}\":{1}", prop.Name, prop.GetValue(obj, null));
            else
                Console.Write("\"{0}\":\"{1}\"", prop.Name, Escape(prop.GetValue(obj, null)));
            if (!last)
                Console.Write(",");
        }

        /// <summary>
        /// Writes a property whose type name contains "List" as a JSON array of escaped strings;
        /// any other property produces no output. The value is cast to List&lt;string&gt;, so list
        /// properties that reach here must hold strings. A null list is written as []. The last
        /// flag chooses between "]" and "],".
        /// </summary>
        private void SerializeList(object obj, Type t, string propertyName, bool last)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            PropertyInfo prop = t.GetProperty(propertyName);
            string propertyType = prop.PropertyType.Name;
            if (propertyType.Contains("List")) {
                Console.Write("\"{0}\":[", propertyName);
                var values = (List<string>) prop.GetValue(obj, null);
                if (values != null)
                    for (int i = 0; i < values.Count; i++) {
                        Console.Write("\"{0}\"", Escape(values[i]));
                        if (i != values.Count - 1)
                            Console.Write(",");
                    }
                if (last)
                    Console.Write("]");
                else
                    Console.Write("],");
            }
        }

        /// <summary>
        /// Writes every public property of obj as comma-separated pairs with no surrounding braces;
        /// callers supply the braces or, for BIOS entries, continue an object that is already open.
        /// Each property is dispatched on its type name, checked in this order: List, Bool, Double,
        /// any other non-string, string.
        /// </summary>
        private void SerializeStruct(object obj, Type t)
        {
            PropertyInfo[] props = t.GetProperties();
            Console.OutputEncoding = new UTF8Encoding(false);
            for (int i = 0; i < props.Length; i++) {
                var type = props[i].PropertyType.Name;
                // SerializeBiosInfo writes the BIOSVersion field itself in a different form, so it
                // is skipped here.
                if (props[i].Name.Contains("BIOSVersion"))
                    continue;
                // List properties place their own trailing comma through the last flag, which is
                // why the comma step below sits only in the else branch.
                if (type.Contains("List"))
                    SerializeList(obj, t, props[i].Name, i == props.Length - 1);
                else {
                    // Boolean.ToString gives "True" or "False", which are not JSON literals, so
                    // they are rewritten as lowercase true and false.
                    if (type.Contains("Bool")) {
                        var boolstring = props[i].GetValue(obj, null).ToString();
                        if (boolstring.Contains("True"))
                            Console.Write("\"{0}\":true", props[i].Name);
                        if (boolstring.Contains("False"))
                            Console.Write("\"{0}\":false", props[i].Name);
                    }
                    else
                        if (type.Contains("Double")) {

                    // Double.ToString follows the current culture. Under a culture that uses a
                    // comma as the decimal separator, 2.5 comes out as "2,5", and replacing the
                    // comma gives 2.5, a valid JSON number.
                    var dstring = props[i].GetValue(obj, null).ToString();
                    var result = dstring.Replace(",", ".");
                        
                        Console.Write("\"{0}\":{1}", props[i].Name, result);
                    }
                    else
                        if (!type.Contains("String"))
                        Console.Write("\"{0}\":{1}", props[i].Name, props[i].GetValue(obj, null));
                    else
                        Console.Write("\"{0}\":\"{1}\"", props[i].Name, Escape(props[i].GetValue(obj, null)));
                    if (i != props.Length - 1)
                        Console.Write(",");
                }
            }
        }

        /// <summary>
        /// The section is left out entirely when Result is false. Each entry's BIOSVersion list
        /// becomes a single JSON string that holds the versions in braces, each in escaped quotes.
        /// For example, versions A and B produce "BIOSVersion":"{\"A\",\"B\"}". The entry's
        /// remaining properties follow in the same object.
        /// </summary>
        private void SerializeBiosInfo(BiosInfo b)
        {
            if (!b.Result)
                return;
            Console.OutputEncoding = new UTF8Encoding(false);
            Console.Write("\"BiosInfo\":{");
            for (int i = 0; i < b.BiosInfoList.Count; i++) {
                Console.Write("\"BIOSVersion\":\"{");
                for (int j = 0; b.BiosInfoList[i].BIOSVersion != null && j < b.BiosInfoList[i].BIOSVersion.Count; j++) {
                    Console.Write("\\\"{0}\\\"", Escape(b.BiosInfoList[i].BIOSVersion[j]));
                    if (j != b.BiosInfoList[i].BIOSVersion.Count - 1)
                        Console.Write(",");
                }
                Console.Write("}\",");
                // The comma written just above separates BIOSVersion from the pairs that
                // SerializeStruct adds here.
                SerializeStruct(b.BiosInfoList[i], typeof(BiosInfo.BiosInfoStruct));
                if (i != b.BiosInfoList.Count - 1)
                    Console.Write(",");
            }
            Console.Write("},");
        }

        private void SerializeMachineInfo(MachineInfo m)
        {
            if (!m.Result)
                return;
            Console.OutputEncoding = new UTF8Encoding(false);
            // Entries are written directly after the key with commas between them and no array
            // brackets, so a single entry appears as a plain object.
            Console.Write("\"MachineInfo\":");
            for (int i = 0; i < m.MachineInfoList.Count; i++) {
                using (var ms = new MemoryStream()) {
                    var s = new DataContractJsonSerializer(typeof(MachineInfo.MachineInfoStruct));
                    s.WriteObject(ms, m.MachineInfoList[i]);
                    // After WriteObject the stream position is at the end, so it must be rewound
                    // or ReadToEnd would return an empty string.
                    ms.Position = 0;
                    using (var reader = new StreamReader(ms)) {
                        Console.Write(reader.ReadToEnd());
                    }
                }
                if (i != m.MachineInfoList.Count - 1)
                    Console.Write(",");
            }
            // A trailing comma follows because Serialize always writes another section after this
            // one.
            Console.Write(",");
        }

        /// <summary>
        /// Follows the same shape as MachineInfo: entries are written bare after the key, and the
        /// section ends with a comma.
        /// </summary>
        private void SerializeOsInfo(OsInfo o)
        {
            if (!o.Result)
                return;
            Console.OutputEncoding = new UTF8Encoding(false);
            Console.Write("\"OsInfo\":");
            for (int i = 0; i < o.OsInfoList.Count; i++) {
                using (var ms = new MemoryStream()) {
                    var s = new DataContractJsonSerializer(typeof(OsInfo.OsInfoStruct));
                    s.WriteObject(ms, o.OsInfoList[i]);
                    ms.Position = 0;
                    using (var reader = new StreamReader(ms)) {
                        Console.Write(reader.ReadToEnd());
                    }
                }
                if (i != o.OsInfoList.Count - 1)
                    Console.Write(",");
            }
            Console.Write(",");
        }

        private void SerializeCpuInfo(CpuInfo c)
        {
            if (!c.Result)
                return;
            Console.OutputEncoding = new UTF8Encoding(false);
            // The CPU section is an object holding a CpuList array followed by the Error member.
            Console.Write("\"CpuInfo\":{\"CpuList\":[");
            for (int i = 0; i < c.CpuInfoList.Count; i++) {
                using (var ms = new MemoryStream()) {
                    var s = new DataContractJsonSerializer(typeof(CpuInfo.CpuInfoStruct));
                    s.WriteObject(ms, c.CpuInfoList[i]);
                    ms.Position = 0;
                    using (var reader = new StreamReader(ms)) {
                        Console.Write(reader.ReadToEnd());
                    }
                }
                if (i != c.CpuInfoList.Count - 1)
                    Console.Write(",");
            }
            Console.Write("],");
            // Error is the last member, so last is true and no comma comes before the closing
            // brace.
            SerializeStructProperty(c, typeof(CpuInfo), "Error", true);
            Console.Write("},");
        }

        private void SerializeNetInfo(NetInfo n)
        {
            if (!n.Result)
                return;
            Console.OutputEncoding = new UTF8Encoding(false);
            // Nic items from every NetInfoList entry are gathered into one NicList array. Network
            // items are gathered the same way into NetworkList, where each item goes through
            // SerializeStruct and this method adds the braces.
            Console.Write("\"NetInfo\":{\"NicList\":["); 
            for (int i = 0; i < n.NetInfoList.Count; i++) {
                for (int j = 0; j < n.NetInfoList[i].Nic.Count; j++) {
                    using (var ms = new MemoryStream()) {
                        var s = new DataContractJsonSerializer(typeof(NetInfo.NicStruct));
                        s.WriteObject(ms, n.NetInfoList[i].Nic[j]);
                        ms.Position = 0;
                        using (var reader = new StreamReader(ms)) {
                            Console.Write(reader.ReadToEnd());
                        }
                    }
                    if (j != n.NetInfoList[i].Nic.Count - 1)
                        Console.Write(",");
                }
            }
            Console.Write("],\"NetworkList\":["); 
            for (int i = 0; i < n.NetInfoList.Count; i++) {
                for (int j = 0; j < n.NetInfoList[i].Network.Count; j++) {
                    Console.Write("{");
                    SerializeStruct(n.NetInfoList[i].Network[j], typeof(NetInfo.NetworkStruct));
                    Console.Write("}");
                    if (j != n.NetInfoList[i].Network.Count - 1)
                        Console.Write(",");
                }
            }
            Console.Write("],");
            SerializeStructProperty(n, typeof(NetInfo), "Error", true);
            Console.Write("},");
        }

        private void SerializeDiskInfo(DiskInfo d)
        {
            if (!d.Result)
                return;
            Console.OutputEncoding = new UTF8Encoding(false);
            // Follows the same pattern as CpuInfo: a DiskList array of serialized structs, then
            // Error, then "},".
            Console.Write("\"DiskInfo\":{\"DiskList\":[");
            for (int i = 0; i < d.DiskInfoList.Count; i++) {
                using (var ms = new MemoryStream()) {
                    var s = new DataContractJsonSerializer(typeof(DiskInfo.DiskInfoStruct));
                    s.WriteObject(ms, d.DiskInfoList[i]);
                    ms.Position = 0;
                    using (var reader = new StreamReader(ms)) {
                        Console.Write(reader.ReadToEnd());
                    }
                }
                if (i != d.DiskInfoList.Count - 1)
                    Console.Write(",");

            }
            Console.Write("],");
            SerializeStructProperty(d, typeof(DiskInfo), "Error", true);
            Console.Write("},");
        }

        private void SerializeAccountInfo(AccountInfo a)
        {
            if (!a.Result)
                return;
            Console.OutputEncoding = new UTF8Encoding(false);
            // Follows the same pattern as CpuInfo, using an AccountList array.
            Console.Write("\"AccountInfo\":{\"AccountList\":[");
            for (int i = 0; i < a.AccountInfoList.Count; i++) {                                  
                using (var ms = new MemoryStream()) {
                    var s = new DataContractJsonSerializer(typeof(AccountInfo.AccountInfoStruct));
                    s.WriteObject(ms, a.AccountInfoList[i]);
                    ms.Position = 0;
                    using (var reader = new StreamReader(ms)) {
                        Console.Write(reader.ReadToEnd());
                    }
                }
                if (i != a.AccountInfoList.Count - 1)
                    Console.Write(",");
            }
            Console.Write("],");
            SerializeStructProperty(a, typeof(AccountInfo), "Error", true);
            Console.Write("},");
        }

        /// <summary>
        /// There is no Result check, so this section is written even when Result is false.
        /// </summary>
        private void SerializeInstalledProductInfo(InstalledProductInfo p) 
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            Console.Write("\"InstalledProductInfo\":{\"ProductList\":[");
            for (int i = 0; i < p.ProductList.Count; i++) {
                using (var ms = new MemoryStream()) {
                    var s = new DataContractJsonSerializer(typeof(InstalledProductInfo.InstalledProduct));
                    s.WriteObject(ms, p.ProductList[i]);
                    ms.Position = 0;
                    using (var reader = new StreamReader(ms)) {
                        Console.Write(reader.ReadToEnd());
                    }
                }
                if (i != p.ProductList.Count - 1)
                    Console.Write(",");
            }
            Console.Write("],");
            SerializeStructProperty(p, typeof(InstalledProductInfo), "Error", true);
            Console.Write("},");
        }

        private void SerializePerfInfo(PerfInfo p)
        {
            if (!p.Result)
                return;
            Console.OutputEncoding = new UTF8Encoding(false);
            // Each CommandResult is written by reflection inside braces added here, rather than
            // through DataContractJsonSerializer.
            Console.Write("\"PerfInfo\":{\"Data\":[");
            for (int i = 0; i < p.PerfInfoList.Count; i++) {
                Console.Write("{");
                SerializeStruct(p.PerfInfoList[i], typeof(PerfInfo.CommandResult));
                Console.Write("}");
                if (i != p.PerfInfoList.Count - 1)
                    Console.Write(",");
            }
            Console.Write("],");
            SerializeStructProperty(p, typeof(PerfInfo), "Error", true);
            Console.Write("},");
        }

        // PerfMemUsage, PerfProcessUsage and PerfDiskUsage
        private void SerializePerfEx(PerfMemUsage m, PerfProcessUsage p, PerfDiskUsage d) 
        {
            // The whole PerfInfoEx object is omitted only when all three results are false.
            // Otherwise each part appears only when its own Result is true.
            if (!m.Result && !p.Result && !d.Result)
                return;
            Console.OutputEncoding = new UTF8Encoding(false);
            Console.Write("\"PerfInfoEx\":{");
            if (m.Result) {
                // Memory holds one struct, PerfMemUsageStr, written bare after MemUsage rather
                // than in an array.
                Console.Write("\"Memory\":{\"MemUsage\":");
                using (var ms = new MemoryStream()) {
                    var s = new DataContractJsonSerializer(typeof(PerfMemUsage.PerfMemUsageStruct));
                    s.WriteObject(ms, m.PerfMemUsageStr);
                    ms.Position = 0;
                    using (var reader = new StreamReader(ms)) {
                        Console.Write(reader.ReadToEnd());
                    }
                }
                Console.Write(",");
                SerializeStructProperty(m, typeof(PerfMemUsage), "Error", true);
                // A part's closing brace gets a comma only when a later part will also be written,
                // so PerfInfoEx never ends in a comma. For example, with m true, p false and d
                // true, Memory closes with "}," and Disk closes with "}".
                if (p.Result || d.Result)
                    Console.Write("},");
                else
                    Console.Write("}");
            }
            if (p.Result) {
                Console.Write("\"Process\":{\"ProcessUsage\":[");
                for (int i = 0; i < p.PerfProcessUsageList.Count; i++) {
                    using (var ms = new MemoryStream()) {
                        var s = new DataContractJsonSerializer(typeof(PerfProcessUsage.PerfProcessUsageStruct));
                        s.WriteObject(ms, p.PerfProcessUsageList[i]);
                        ms.Position = 0;
                        using (var reader = new StreamReader(ms)) {
                            Console.Write(reader.ReadToEnd());
                        }
                    }
                    if (i != p.PerfProcessUsageList.Count - 1)
                        Console.Write(",");
                }
                Console.Write("],");
                SerializeStructProperty(p, typeof(PerfProcessUsage), "Error", true);
                if (d.Result)
                    Console.Write("},");
                else
                    Console.Write("}");
            }
            if (d.Result) {
                Console.Write("\"Disk\":{\"DiskUsage\":[");
                for (int i = 0; i < d.PerfDiskUsageList.Count; i++) {
                    using (var ms = new MemoryStream()) {
                        var s = new DataContractJsonSerializer(typeof(PerfDiskUsage.PerfDiskUsageStruct));
                        s.WriteObject(ms, d.PerfDiskUsageList[i]);
                        ms.Position = 0;
                        using (var reader = new StreamReader(ms)) {
                            Console.Write(reader.ReadToEnd());
                        }
                    }
                    if (i != d.PerfDiskUsageList.Count - 1)
                        Console.Write(",");
                }
                Console.Write("],");
                SerializeStructProperty(d, typeof(PerfDiskUsage), "Error", true);
                Console.Write("}");
            }
            // This closes PerfInfoEx, and the comma separates it from VolumesInfo, which always
            // follows.
            Console.Write("},");
        }

        /// <summary>
        /// VolumesInfo is written last and unconditionally, and it ends with "}" rather than "},",
        /// so the trailing comma of the preceding section is always followed by a member.
        /// </summary>
        private void SerializeVolumesInfo(VolumesInfo v)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            Console.Write("\"VolumesInfo\":{\"Volumes\":[");
            for (int i = 0; i < v.VolumesInfoList.Count; i++) {
                Console.Write("{");
                SerializeStruct(v.VolumesInfoList[i], typeof(VolumesInfo.VolumesInfoStruct));
                Console.Write("}");
                if (i != v.VolumesInfoList.Count - 1)
                    Console.Write(",");
            }
            Console.Write("],");
            SerializeStructProperty(v, typeof(VolumesInfo), "Error", true);
            Console.Write("}");
        }

        /// <summary>
        /// Sections are emitted in the fixed order of the calls below. Each piece goes straight to
        /// the console, so an exception partway through leaves the JSON already written on standard
        /// output, unterminated.
        /// </summary>
        public void Serialize(BiosInfo b, MachineInfo m, OsInfo o, CpuInfo c, NetInfo n, DiskInfo d, AccountInfo a,
            InstalledProductInfo p, PerfInfo perf, PerfMemUsage mem, PerfProcessUsage proc, PerfDiskUsage disk, VolumesInfo v)
        {
            // UTF8Encoding(false) selects UTF-8 without a byte order mark, so no BOM bytes come
            // before the opening brace.
            Console.OutputEncoding = new UTF8Encoding(false);
            Console.Write("{");
            
            SerializeBiosInfo(b);
            SerializeMachineInfo(m);
            SerializeOsInfo(o);
            SerializeCpuInfo(c);
            SerializeNetInfo(n);
            SerializeDiskInfo(d);
            SerializeAccountInfo(a);
            SerializeInstalledProductInfo(p);
            SerializePerfInfo(perf);
            SerializePerfEx(mem, proc, disk);
            SerializeVolumesInfo(v);
            
            Console.Write("}");
        }

    }
}
