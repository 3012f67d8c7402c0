// Stand-in for the WMI query of System.Management, not part of the product: Mono's System.Management
// throws NotImplementedException. Compiled into the program where it is not built on Windows, with
// only the members that DeviceEnumerator calls. It answers SELECT * FROM Win32_USBControllerDevice
// from the text file that the variable ZALVEREX_USB_CONTROLLER_DEVICES names: one row a line, its
// Antecedent and Dependent in WMI's own form separated by a tab. No variable or no file: no rows.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    class ManagementObjectSearcher
    {
        readonly string query;

        public ManagementObjectSearcher(string query)
        {
            this.query = query;
        }
        public List<ManagementBaseObject> Get()
        {
            var path = Environment.GetEnvironmentVariable("ZALVEREX_USB_CONTROLLER_DEVICES");
            if (query != "SELECT * FROM Win32_USBControllerDevice")
                throw new NotSupportedException(query);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return new List<ManagementBaseObject>();
            return File.ReadAllLines(path)
                .Select(line => line.Split('\t'))
                .Where(row => row.Length == 2)
                .Select(row => new ManagementBaseObject(new Dictionary<string, object> { { "Antecedent", row[0] }, { "Dependent", row[1] } }))
                .ToList();
        }
    }
    class ManagementBaseObject
    {
        readonly Dictionary<string, object> properties;

        public ManagementBaseObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }
        public object this[string name]
        {
            get { return properties[name]; }
        }
    }
}
