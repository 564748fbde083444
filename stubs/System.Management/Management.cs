// Stand-in for WMI on the network's Windows machines, which can't be reached here.
// The machines it knows are listed in the text file named by the environment variable
// WMI_HOSTS, one a line: the address, then the user logged on there, if any.
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;

namespace System.Management
{
    public class ManagementScope
    {
        private string path;

        internal string userName;

        public ManagementScope(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// Unlike System.Management, this Connect reaches no machine: it only looks the host up in
        /// the WMI_HOSTS file and takes that line's user, or null when the line has only an
        /// address.
        /// </summary>
        public void Connect()
        {
            string host = path.TrimStart('\\').Split('\\')[0];
            string file = Environment.GetEnvironmentVariable("WMI_HOSTS");
            if (null != file && File.Exists(file))
            {
                foreach (string line in File.ReadAllLines(file))
                {
                    string[] fields = line.Trim().Split(new char[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                    if (fields.Length > 0 && fields[0] == host)
                    {
                        userName = fields.Length > 1 ? fields[1].Trim() : null;
                        return;
                    }
                }
            }
            throw new COMException("The RPC server is unavailable.");
        }
    }

    public class ObjectQuery
    {
        internal string queryString;

        public ObjectQuery(string query)
        {
            queryString = query;
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private ManagementScope scope;
        private ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.scope = scope;
            this.query = query;
        }

        /// <summary>
        /// No WQL is evaluated here, unlike System.Management: a query containing "FROM
        /// Win32_ComputerSystem" gives one object holding only UserName, and any other query gives
        /// an empty collection.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            ArrayList found = new ArrayList();
            if (query.queryString.IndexOf("FROM Win32_ComputerSystem", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                ManagementObject computer = new ManagementObject();
                computer.properties["UserName"] = scope.userName;
                found.Add(computer);
            }
            return new ManagementObjectCollection(found);
        }

        // The stand-in holds no WMI handles, so there is nothing to release.
        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private ArrayList objects;

        internal ManagementObjectCollection(ArrayList objects)
        {
            this.objects = objects;
        }

        public int Count
        {
            get { return objects.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject : IDisposable
    {
        internal Hashtable properties = new Hashtable();

        /// <summary>
        /// An unknown property name gives null in this stub, unlike System.Management, which throws
        /// ManagementException.
        /// </summary>
        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
        }

        public void Dispose()
        {
        }
    }
}
