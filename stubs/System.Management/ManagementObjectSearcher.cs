// Stand-in for WMI's Win32_Process on Linux, where Mono's System.Management has no WMI:
// answers "Select * From Win32_Process Where ParentProcessID=N" from /proc.
using System;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementObject
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
            internal set { properties[propertyName] = value; }
        }
    }

    public class ManagementObjectSearcher
    {
        readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        // The processes whose parent is the id after "ParentProcessID="
        public IEnumerable<ManagementObject> Get()
        {
            string parentId = queryString.Substring(queryString.IndexOf("ParentProcessID=", StringComparison.OrdinalIgnoreCase) + "ParentProcessID=".Length).Trim();
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                string processId = Path.GetFileName(dir);
                if (!char.IsDigit(processId[0]))
                    continue;
                string stat;
                try
                {
                    stat = File.ReadAllText(Path.Combine(dir, "stat"));
                }
                catch (IOException)
                {
                    continue; // the process has just ended
                }
                // pid (comm) state ppid ...: comm may hold spaces, so read after its closing parenthesis
                string[] fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                if (fields[1] == parentId)
                {
                    ManagementObject process = new ManagementObject();
                    // ProcessID is a string in this stub, unlike WMI, which gives a uint32;
                    // Convert.ToInt32 accepts both.
                    process["ProcessID"] = processId;
                    yield return process;
                }
            }
        }
    }
}
