// Stand-in for System.Management (WMI), a Windows service that Mono doesn't provide. It knows one
// class, Win32_Processor, with this machine's id as ProcessorId. See the README.
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementClass
    {
        private readonly string className;

        public ManagementClass(string path)
        {
            className = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            ManagementObjectCollection instances = new ManagementObjectCollection();
            if (className == "Win32_Processor")
            {
                // The first 16 hex digits of /etc/machine-id, as WMI gives a ProcessorId.
                string id = File.ReadAllText("/etc/machine-id").Trim().Substring(0, 16).ToUpperInvariant();
                ManagementObject processor = new ManagementObject();
                processor.Properties["ProcessorId"] = new PropertyData { Value = id };
                instances.Add(processor);
            }
            return instances;
        }
    }

    public class ManagementObjectCollection : List<ManagementObject>
    {
    }

    public class ManagementObject
    {
        public Dictionary<string, PropertyData> Properties { get; } = new Dictionary<string, PropertyData>();
    }

    public class PropertyData
    {
        public object Value { get; set; }
    }
}
