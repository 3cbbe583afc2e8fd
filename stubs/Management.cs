// Stand-in for Windows Management Instrumentation, as System.Management.dll. Win32_OperatingSystem
// has one row whose LastBootUpTime is the last write time of %SystemRoot%\bootstat.dat;
// Win32_PnPEntity has a row per device key under Enum\ROOT, kept when every `Name = 'text'` or
// `Name = TRUE` term of the WHERE clause, joined by AND, holds. Only the members Setup.exe calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Win32;

[assembly: AssemblyVersion("4.0.0.0")]
namespace System.Management {
    public class ManagementBaseObject : IDisposable {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// An unknown property name throws KeyNotFoundException in this stub, where
        /// System.Management throws a ManagementException.
        /// </summary>
        public object this[string name] { get { return Properties[name]; } }
        /// <summary>
        /// Dispose does nothing in this stub, while the library's Dispose releases the underlying
        /// WMI COM object.
        /// </summary>
        public void Dispose() { }
    }
    public class ManagementObject : ManagementBaseObject { }
    public class ManagementObjectCollection : IDisposable {
        readonly List<ManagementObject> rows;
        internal ManagementObjectCollection(List<ManagementObject> rows) { this.rows = rows; }
        public ManagementObjectEnumerator GetEnumerator() { return new ManagementObjectEnumerator(rows.GetEnumerator()); }
        public void Dispose() { }
        public class ManagementObjectEnumerator : IEnumerator, IDisposable {
            List<ManagementObject>.Enumerator rows;
            internal ManagementObjectEnumerator(List<ManagementObject>.Enumerator rows) { this.rows = rows; }
            public ManagementBaseObject Current { get { return rows.Current; } }
            object IEnumerator.Current { get { return Current; } }
            public bool MoveNext() { return rows.MoveNext(); }
            public void Reset() { throw new NotSupportedException(); }
            public void Dispose() { }
        }
    }
    public class ManagementObjectSearcher : IDisposable {
        readonly string query;
        public ManagementObjectSearcher(string query) { this.query = query; }
        public ManagementObjectCollection Get() {
            Match parts = Regex.Match(query, @"^\s*SELECT\s+.+?\s+FROM\s+(\w+)(?:\s+WHERE\s+(.+))?$", RegexOptions.IgnoreCase);
            // A query this pattern rejects throws ArgumentException here, where System.Management
            // reports an invalid query or class with a ManagementException.
            if (!parts.Success) throw new ArgumentException("Invalid query: " + query);
            var rows = new List<ManagementObject>();
            if (parts.Groups[1].Value.Equals("Win32_OperatingSystem", StringComparison.OrdinalIgnoreCase)) {
                DateTime boot = File.GetLastWriteTimeUtc(Path.Combine(Environment.GetEnvironmentVariable("SystemRoot"), "bootstat.dat"));
                rows.Add(Row("LastBootUpTime", boot.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture) + "+000"));
            } else if (parts.Groups[1].Value.Equals("Win32_PnPEntity", StringComparison.OrdinalIgnoreCase)) {
                // Only devices under Enum\ROOT become rows here, where WMI lists every Plug and
                // Play device present on the machine.
                using (RegistryKey root = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\ROOT"))
                    foreach (string device in root == null ? new string[0] : root.GetSubKeyNames())
                        using (RegistryKey key = root.OpenSubKey(device))
                            foreach (string instance in key.GetSubKeyNames())
                                using (RegistryKey entry = key.OpenSubKey(instance))
                                    rows.Add(Row("PNPDeviceID", @"ROOT\" + device + @"\" + instance, "PNPClass", entry.GetValue("Class") as string, "Present", true));
            } else throw new ArgumentException("Invalid class: " + query);
            string[] terms = parts.Groups[2].Success ? Regex.Split(parts.Groups[2].Value, @"\s+AND\s+", RegexOptions.IgnoreCase) : new string[0];
            return new ManagementObjectCollection(rows.Where(row => terms.All(term => Holds(row, term))).ToList());
        }
        static bool Holds(ManagementObject row, string term) {
            Match test = Regex.Match(term, @"^\s*(\w+)\s*=\s*(?:'([^']*)'|(TRUE|FALSE))\s*$", RegexOptions.IgnoreCase);
            if (!test.Success) throw new ArgumentException("Invalid query term: " + term);
            object value; row.Properties.TryGetValue(test.Groups[1].Value, out value);
            if (test.Groups[2].Success) return string.Equals(value as string, test.Groups[2].Value, StringComparison.OrdinalIgnoreCase);
            return Equals(value, test.Groups[3].Value.Equals("TRUE", StringComparison.OrdinalIgnoreCase));
        }
        static ManagementObject Row(params object[] pairs) {
            var row = new ManagementObject();
            for (int i = 0; i < pairs.Length; i += 2) row.Properties[(string)pairs[i]] = pairs[i + 1];
            return row;
        }
        public void Dispose() { }
    }
    public static class ManagementDateTimeConverter {
        /// <summary>Parses a CIM datetime, yyyyMMddHHmmss.ffffff and the offset from UTC in minutes, into local time.</summary>
        public static DateTime ToDateTime(string dmtf) {
            DateTime utc = DateTime.ParseExact(dmtf.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
            return utc.AddMinutes(-int.Parse(dmtf.Substring(21), CultureInfo.InvariantCulture)).ToLocalTime();
        }
    }
}
