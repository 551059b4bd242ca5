// STAND-IN, not Microsoft's System.Management: Mono's throws NotImplementedException, and there is no WMI here.
// It stands in for the machine's WMI with only what Form1 calls, answering "SELECT * FROM <class>" from the
// instances in Wmi.txt beside the program: a "[class]" line heads each instance, then "Property=Value" lines.
// Class and property names match without case, as in WMI; no such class gives no instance,
// no such property gives null, as WMI does.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ManagementObject
    {
        internal string ClassName;
        internal readonly Dictionary<string, string> Properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            get { return Properties.TryGetValue(propertyName, out string value) ? value : null; }
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        public ManagementObjectSearcher(string scope, string queryString) : this(queryString)
        {
        }

        public List<ManagementObject> Get()
        {
            int from = queryString.IndexOf(" FROM ", StringComparison.OrdinalIgnoreCase);
            string className = queryString.Substring(from + " FROM ".Length).Trim();
            var instances = new List<ManagementObject>();
            foreach (string line in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Wmi.txt")).Select(l => l.Trim()))
            {
                if (line.StartsWith("["))
                {
                    instances.Add(new ManagementObject { ClassName = line.Trim('[', ']').Trim() });
                }
                else if (line.Contains("=") && instances.Count > 0)
                {
                    int equals = line.IndexOf('=');
                    instances[instances.Count - 1].Properties[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
            return instances.Where(i => string.Equals(i.ClassName, className, StringComparison.OrdinalIgnoreCase)).ToList();
        }
    }
}
