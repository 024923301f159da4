/*
 * Stand-in for System.Management's WMI searcher, for Mono on Linux. It answers the
 * "select PROPERTIES from Win32_Service where Name = 'NAME'" queries that the library sends (NAME
 * escaped with \\ and \') from the service table that the ServiceController stand-in keeps.
 * Properties: Name, PathName, State, Status (OK) and ProcessId (0 when not running). Only the
 * members the library calls are here.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementScope
    {
        /// <summary>
        /// The path is ignored. Every query reads the local service table, whatever machine or
        /// namespace the path names, unlike real WMI scopes.
        /// </summary>
        public ManagementScope(string path)
        {
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query)
        {
            QueryString = query;
        }

        public string QueryString { get; }
    }

    public class ManagementObject : IDisposable
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName]
        {
            get { return GetPropertyValue(propertyName); }
        }

        public object GetPropertyValue(string propertyName)
        {
            if (!properties.TryGetValue(propertyName, out var value))
            {
                throw new ArgumentException("Not found: " + propertyName);
            }
            return value;
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public int Count
        {
            get { return objects.Count; }
        }

        public IEnumerator<ManagementObject> GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex ServiceQuery = new Regex(@"^\s*select\s+(?<properties>.+?)\s+from\s+Win32_Service\s+where\s+Name\s*=\s*'(?<name>(?:[^'\\]|\\.)*)'\s*$", RegexOptions.IgnoreCase);
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            var match = ServiceQuery.Match(query.QueryString);
            if (!match.Success)
            {
                // Any other WQL query throws here, where System.Management would run it against
                // WMI.
                throw new NotSupportedException("Unsupported WMI query: " + query.QueryString);
            }

            var name = Regex.Replace(match.Groups["name"].Value, @"\\(.)", "$1");
            var row = ServiceTable.Read(name);
            var found = new List<ManagementObject>();
            if (row != null)
            {
                // Status is fixed at "OK" whatever the service's condition, while WMI reports the
                // service's actual status.
                var all = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                {
                    { "Name", name },
                    { "PathName", row["PathName"] },
                    { "State", row["State"] },
                    { "Status", "OK" },
                    { "ProcessId", row["State"] == "Running" ? uint.Parse(row["ProcessId"]) : 0u }
                };
                var selected = match.Groups["properties"].Value.Split(',').Select(each => each.Trim());
                found.Add(new ManagementObject(selected.Contains("*") ? all : selected.ToDictionary(each => each, each => all[each], StringComparer.OrdinalIgnoreCase)));
            }
            return new ManagementObjectCollection(found);
        }

        public void Dispose()
        {
        }
    }
}
