// Stand-in for System.Management (WMI), a Windows host that this machine lacks: only what the
// updater's hardware id calls. Each queried class yields one object whose properties are read
// from this machine: serial numbers from /etc/machine-id, the processor id from /proc/cpuinfo.
using System.Collections;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class SelectQuery
    {
        public SelectQuery(string className)
        {
        }
    }

    public class ManagementObjectSearcher
    {
        public ManagementObjectSearcher(SelectQuery query)
        {
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(new ManagementObject());
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly ManagementObject[] objects;

        internal ManagementObjectCollection(params ManagementObject[] objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }
    }

    public class ManagementObject
    {
        public object this[string propertyName]
        {
            get
            {
                if (propertyName == "ProcessorID")
                {
                    return File.ReadLines("/proc/cpuinfo").Select(line => line.Split(':'))
                        .First(pair => pair[0].Trim() == "model" || pair[0].Trim() == "CPU part")[1].Trim();
                }
                return File.ReadAllText("/etc/machine-id").Trim();
            }
        }
    }
}
