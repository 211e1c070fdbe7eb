// Stand-in for WMI (System.Management), which Linux lacks; referenced by the tests only, so the
// program keeps the real WMI on Windows. Only the members the program calls: each file in the
// folder named by the environment variable PNP_ENTITY_FOLDER is one Win32_PnPEntity, with lines
// "Property=Value".
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get
            {
                // An unknown property gives null in this stub, unlike WMI, which throws a
                // ManagementException.
                properties.TryGetValue(propertyName, out object value);
                return value;
            }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
    }

    public class ManagementObjectCollection : IDisposable
    {
        private readonly List<ManagementBaseObject> objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> objects)
        {
            this.objects = objects;
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(objects.GetEnumerator());
        }

        public class ManagementObjectEnumerator : IDisposable
        {
            private List<ManagementBaseObject>.Enumerator enumerator;

            internal ManagementObjectEnumerator(List<ManagementBaseObject>.Enumerator enumerator)
            {
                this.enumerator = enumerator;
            }

            public ManagementBaseObject Current => enumerator.Current;

            public bool MoveNext() => enumerator.MoveNext();

            public void Dispose()
            {
            }
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        /// <summary>
        /// Scope and query are ignored here; Get returns one entity per file, whereas WMI runs the
        /// query.
        /// </summary>
        public ManagementObjectSearcher(string scope, string queryString)
        {
        }

        /// <summary>The Win32_PnPEntity objects, the only class the program queries.</summary>
        public ManagementObjectCollection Get()
        {
            List<ManagementBaseObject> objects = new List<ManagementBaseObject>();
            string folder = Environment.GetEnvironmentVariable("PNP_ENTITY_FOLDER");
            if (folder != null && Directory.Exists(folder))
            {
                foreach (string file in Directory.GetFiles(folder))
                {
                    ManagementObject entity = new ManagementObject();
                    foreach (string line in File.ReadAllLines(file))
                    {
                        int split = line.IndexOf('=');
                        if (split > 0)
                        {
                            // Values stay strings, whereas WMI returns each property in its CIM
                            // type.
                            entity.properties[line.Substring(0, split)] = line.Substring(split + 1);
                        }
                    }
                    objects.Add(entity);
                }
            }
            return new ManagementObjectCollection(objects);
        }

        public void Dispose()
        {
        }
    }
}
