/*
 * Auto-connects to a USB virtual COM port found by vendor and product id. On each attempt it
 * queries WMI Win32_SerialPort for a port whose PNPDeviceID contains both ids. When disconnected
 * it passes that port's DeviceID, followed by the stored settings, to EstablishCommunication. When
 * connected and the device is no longer listed, it ends the communication.
 */
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace OblaLia.CommunicationClassLibrary
{
    public class CDCUSBAutoConnecter : AutoConnecter
    {
        protected string vid;
        protected string pid;

        public CDCUSBAutoConnecter(string vid, string pid, SerialPortCommunication communication, int timeInterval, params object[] communicationSettings)
            :base(communication, timeInterval, communicationSettings)
        {
            this.vid = vid;
            this.pid = pid;
        }

        /// <summary>
        /// Helps with hex vid and pid.
        /// </summary>
        /// <param name="vid"></param>
        /// <param name="pid"></param>
        /// <param name="communication"></param>
        /// <param name="timeInterval"></param>
        /// <param name="communicationSettings"></param>
        public CDCUSBAutoConnecter(int vid, int pid, SerialPortCommunication communication, int timeInterval, params object[] communicationSettings)
            : base(communication, timeInterval, communicationSettings)
        {
            // Ids are written as four uppercase hex digits to match the text in PNP device ids,
            // for example 1155 becomes "0483".
            this.vid = vid.ToString("X4");
            this.pid = pid.ToString("X4");
        }

        protected override void TryEstablishCommunication()
        {
            if (!communication.IsConnected)
            {
                // The port is looked up again on every attempt, so a device that returns under a
                // different port name is still found.
                string win32DeviceID = FindMyDevice(pid, vid);
                if (win32DeviceID != null)
                {
                    List<object> lista = new List<object>();
                    // The device id goes first, so EstablishCommunication receives the port name
                    // as its first argument and the user settings after it.
                    lista.Add(win32DeviceID);
                    if (CommunicationSettings != null)
                        lista.AddRange(CommunicationSettings);
                    communication.EstablishCommunication(lista.ToArray());
                }
            }
            else
            {
                // A connection whose device has vanished from the WMI list is ended, so the next
                // attempt can reconnect when it reappears; a failed query also returns null here
                // and ends the connection.
                if (FindMyDevice(pid, vid) == null)
                    communication.EndCommunication();
            }
        }

        private string FindMyDevice(string pid, string vid)
        {

            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM WIN32_SerialPort");
                ManagementObjectCollection deviceCollection = searcher.Get();
                string tmp;
                foreach (ManagementObject o in deviceCollection)
                {
                    tmp = o["PNPDeviceID"].ToString();
                    // "vid[^0-9A-Fa-f]*" lets separators but no hex digits stand between the tag and
                    // the id, so "VID_0483" matches vid "0483" but "VID_1234&PID_0483" does not;
                    // case is ignored.
                    if (Regex.IsMatch(tmp, "vid[^0-9A-Fa-f]*" + this.vid, RegexOptions.IgnoreCase) && Regex.IsMatch(tmp, "pid[^0-9A-Fa-f]*" + this.pid, RegexOptions.IgnoreCase))
                    {
                        // DeviceID of a Win32_SerialPort is the port name, which is what the
                        // connect call needs.
                        return o["DeviceID"].ToString();
                    }
                }
            }
            catch (ManagementException)
            {
                // A failed WMI query is reported as device not found rather than thrown into the
                // retry loop.
                return null;
            }
            return null;

        }
    }
}
