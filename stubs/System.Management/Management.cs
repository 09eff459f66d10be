// Stand-in for System.Management (WMI), a Windows host facility that Mono does not implement (see README, "Stand-ins").
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    /// <summary>
    /// Runs a WMI query. This host has no WMI and no Windows services, so no object matches any
    /// query: Get() returns an empty collection (a process that is not a service finds no service).
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(new List<ManagementObject>());
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementObject>
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public int Count => _objects.Count;

        public IEnumerator<ManagementObject> GetEnumerator()
        {
            return _objects.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>A WMI object: its properties by name.</summary>
    public class ManagementObject
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            get { return _properties.TryGetValue(propertyName, out var value) ? value : null; }
            set { _properties[propertyName] = value; }
        }
    }
}
