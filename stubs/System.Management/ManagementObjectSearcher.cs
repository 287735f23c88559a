// Stand-in for WMI's System.Management (Mono's throws NotImplementedException): it answers
// "SELECT * FROM <Class> [WHERE <Prop> = '<value>' [AND ...]]" from the instances in the XML file
// named by the environment variable WMI_DATA, <wmi><Win32_Service Name="..."/></wmi>, each
// attribute a property. No file or no match gives an empty collection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Select = new Regex(@"^\s*SELECT\s+\*\s+FROM\s+(?<class>\w+)(\s+WHERE\s+(?<where>.+))?$", RegexOptions.IgnoreCase);
        private static readonly Regex Condition = new Regex(@"^\s*(?<prop>\w+)\s*=\s*'(?<value>(?:[^'\\]|\\.)*)'\s*$");

        private readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        /// <summary>
        /// A query this stub cannot parse, an unknown class or an unparsable WHERE part gives an
        /// empty collection. WMI instead throws a ManagementException for an invalid query or
        /// class.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            var found = new List<ManagementObject>();
            var dataFile = Environment.GetEnvironmentVariable("WMI_DATA");
            var select = Select.Match(query);
            if (select.Success && !string.IsNullOrEmpty(dataFile) && File.Exists(dataFile))
            {
                var conditions = new List<KeyValuePair<string, string>>();
                if (select.Groups["where"].Success)
                {
                    foreach (var part in Regex.Split(select.Groups["where"].Value, @"\s+AND\s+", RegexOptions.IgnoreCase))
                    {
                        var condition = Condition.Match(part);
                        if (!condition.Success)
                        {
                            return new ManagementObjectCollection(found);
                        }

                        // WQL escapes a backslash or a quote with a backslash.
                        conditions.Add(new KeyValuePair<string, string>(condition.Groups["prop"].Value,
                            Regex.Replace(condition.Groups["value"].Value, @"\\(.)", "$1")));
                    }
                }

                found.AddRange(XDocument.Load(dataFile).Root.Elements()
                    .Where(e => string.Equals(e.Name.LocalName, select.Groups["class"].Value, StringComparison.OrdinalIgnoreCase))
                    .Where(e => conditions.All(c => e.Attributes().Any(a =>
                        string.Equals(a.Name.LocalName, c.Key, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(a.Value, c.Value, StringComparison.OrdinalIgnoreCase))))
                    .Select(e => new ManagementObject(e.Attributes().Select(a => new PropertyData(a.Name.LocalName, a.Value)))));
            }

            return new ManagementObjectCollection(found);
        }

        /// <summary>
        /// Holds nothing to release.
        /// </summary>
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

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        /// <summary>
        /// Holds nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class ManagementObject
    {
        private readonly List<PropertyData> properties;

        internal ManagementObject(IEnumerable<PropertyData> properties)
        {
            this.properties = properties.ToList();
        }

        public IEnumerable<PropertyData> Properties => properties;

        /// <summary>
        /// Like WMI, a property the class does not define throws.
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                var property = properties.FirstOrDefault(p => p.Name == propertyName);
                if (property == null)
                {
                    // The stub throws ArgumentException for an unknown property, whereas
                    // System.Management throws a ManagementException ("Not found").
                    throw new ArgumentException("Not found: " + propertyName);
                }

                return property.Value;
            }
        }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; }
    }
}
