// Stand-in for WMI (System.Management), which Mono does not implement: only the members that QuaneVia
// calls. It answers Win32_ComputerSystemProduct's UUID with this machine's id from /etc/machine-id.
using System;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ManagementObject
    {
        private Dictionary<string, object> properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
            set { properties[propertyName] = value; }
        }
    }

    public class ManagementObjectSearcher
    {
        private string query;

        /// <summary>
        /// The scope is ignored in this stub, unlike System.Management, which connects to the
        /// namespace it names.
        /// </summary>
        public ManagementObjectSearcher(string scope, string query)
        {
            this.query = query;
        }

        /// <summary>
        /// Returns an array and answers only Win32_ComputerSystemProduct queries, where
        /// System.Management gives a ManagementObjectCollection.
        /// </summary>
        public ManagementObject[] Get()
        {
            if (!query.EndsWith(" Win32_ComputerSystemProduct"))
            {
                throw new ManagementException("Not supported: " + query);
            }
            string id;
            try
            {
                id = File.ReadAllText("/etc/machine-id").Trim().ToUpperInvariant();
            }
            catch (Exception e)
            {
                throw new ManagementException(e.Message);
            }
            if (id.Length != 32)
            {
                throw new ManagementException("/etc/machine-id holds no machine id");
            }
            ManagementObject product = new ManagementObject();
            product["UUID"] = id.Substring(0, 8) + "-" + id.Substring(8, 4) + "-" + id.Substring(12, 4) + "-"
                + id.Substring(16, 4) + "-" + id.Substring(20);
            return new ManagementObject[] { product };
        }
    }
}
