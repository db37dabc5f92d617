// Stand-in for WMI's System.Management on systems other than Windows: it answers the
// Win32_Process queries that ProcessEx sends from /proc.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// Takes "... From Win32_Process Where Property = Number" and lists the processes whose
    /// property has that value.
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        readonly string _property;
        readonly long _value;

        public ManagementObjectSearcher(string query)
        {
            var match = Regex.Match(query, @"\bFROM\s+Win32_Process\s+WHERE\s+(\w+)\s*=\s*(\d+)\s*$", RegexOptions.IgnoreCase);
            if (!match.Success)
                throw new NotSupportedException("Unsupported query: " + query);
            _property = match.Groups[1].Value;
            _value = long.Parse(match.Groups[2].Value);
        }

        public ManagementObjectCollection Get()
        {
            var rows = new List<ManagementObject>();
            foreach (var dir in Directory.GetDirectories("/proc"))
            {
                if (!int.TryParse(Path.GetFileName(dir), out var pid))
                    continue;
                try
                {
                    var row = ManagementObject.FromProc(pid, dir);
                    if (Convert.ToInt64(row[_property]) == _value)
                        rows.Add(row);
                }
                catch (IOException)
                {
                    // The process ended while it was being read.
                }
            }
            return new ManagementObjectCollection(rows);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementObject>
    {
        readonly List<ManagementObject> _rows;

        internal ManagementObjectCollection(List<ManagementObject> rows)
        {
            _rows = rows;
        }

        public IEnumerator<ManagementObject> GetEnumerator() => _rows.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// One Win32_Process row: ProcessID, ParentProcessID and CommandLine.
    /// </summary>
    public class ManagementObject
    {
        readonly Dictionary<string, object> _properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName] => _properties[propertyName];

        internal static ManagementObject FromProc(int pid, string dir)
        {
            // /proc/N/stat is "pid (comm) state ppid ...", and comm may hold spaces or parentheses.
            var stat = File.ReadAllText(Path.Combine(dir, "stat"));
            var fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
            var arguments = File.ReadAllText(Path.Combine(dir, "cmdline")).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);

            var row = new ManagementObject();
            row._properties["ProcessID"] = (uint)pid;
            row._properties["ParentProcessID"] = uint.Parse(fields[1]);
            row._properties["CommandLine"] = string.Join(" ", arguments);
            return row;
        }
    }
}
