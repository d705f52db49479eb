/*
 * Stand-in for Windows' WMI, whose System.Management package only throws
 * PlatformNotSupportedException off Windows. It answers the one query the library asks,
 * "SELECT * FROM Win32_SerialPort", from Linux sysfs under the folder named by the environment
 * variable WMI_STUB_ROOT (read at each query), else /: each tty under sys/class/tty whose device
 * link leads below a USB device gives one object with DeviceID = ROOT/dev/NAME and
 * PNPDeviceID = USB\VID_<idVendor>&PID_<idProduct>\NAME. Any other query throws
 * ManagementException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            if (!Regex.IsMatch(query, @"^\s*SELECT\s+\*\s+FROM\s+Win32_SerialPort\s*$", RegexOptions.IgnoreCase))
                throw new ManagementException("Query not supported: " + query);

            string root = Environment.GetEnvironmentVariable("WMI_STUB_ROOT");
            if (string.IsNullOrEmpty(root))
                root = "/";
            List<ManagementObject> ports = new List<ManagementObject>();
            string ttyClass = Path.Combine(root, "sys", "class", "tty");
            if (!Directory.Exists(ttyClass))
                return new ManagementObjectCollection(ports);

            foreach (string entry in Directory.GetDirectories(ttyClass))
            {
                string name = Path.GetFileName(entry);
                string deviceLink = Path.Combine(Resolve(entry), "device");
                if (!Directory.Exists(deviceLink))
                    continue;
                // The nearest folder above the tty's device that holds both ids is the USB device.
                for (DirectoryInfo folder = new DirectoryInfo(Resolve(deviceLink)).Parent; folder != null; folder = folder.Parent)
                {
                    string vendorFile = Path.Combine(folder.FullName, "idVendor");
                    string productFile = Path.Combine(folder.FullName, "idProduct");
                    if (File.Exists(vendorFile) && File.Exists(productFile))
                    {
                        ManagementObject port = new ManagementObject();
                        port["DeviceID"] = Path.Combine(root, "dev", name);
                        port["PNPDeviceID"] = "USB\\VID_" + File.ReadAllText(vendorFile).Trim()
                            + "&PID_" + File.ReadAllText(productFile).Trim() + "\\" + name;
                        ports.Add(port);
                        break;
                    }
                }
            }
            return new ManagementObjectCollection(ports);
        }

        /// <summary>
        /// Follows a symbolic link to the folder it finally names; other paths stay as they are.
        /// </summary>
        private static string Resolve(string path)
        {
            FileSystemInfo target = new DirectoryInfo(path).ResolveLinkTarget(true);
            return target != null ? target.FullName : path;
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementObject>
    {
        private List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator<ManagementObject> GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class ManagementObject
    {
        private Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
            set { properties[propertyName] = value; }
        }
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }
}
