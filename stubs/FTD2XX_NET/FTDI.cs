/*
 * Stand-in for FTDI's D2XX driver and its .NET wrapper, which no registry serves and which needs
 * FTDI hardware. Only the members that the library calls are here. The devices come from the
 * environment variable FTD2XX_STUB_DEVICES, e.g. "FT000001=COM7;FT000002=COM8" (serial
 * number=port name), read once into one table for the whole process, so what one FTDI object sets
 * another sees. Each device is a loopback plug: what Write sends, Read returns. A device open in
 * one FTDI object cannot be opened by another until it is closed. A baud rate of 0 is refused.
 * Each setting that reaches a device is written as one line to standard error.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK,
            FT_INVALID_HANDLE,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR,
            FT_INVALID_PARAMETER,
            FT_INVALID_BAUD_RATE
        }

        public class FT_DEVICE_INFO_NODE
        {
            public string SerialNumber;
        }

        /// <summary>
        /// One attached device, shared by every FTDI object of the process.
        /// </summary>
        private class Device
        {
            public string SerialNumber;
            public string PortName;
            public FTDI Owner;
            public Queue<byte> Loopback = new Queue<byte>();
        }

        private static readonly object tableLock = new object();
        private static List<Device> devices;
        private Device openDevice;

        private static List<Device> Devices
        {
            get
            {
                if (devices == null)
                {
                    devices = new List<Device>();
                    string setting = Environment.GetEnvironmentVariable("FTD2XX_STUB_DEVICES") ?? "";
                    foreach (string entry in setting.Split(';', StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] pair = entry.Split('=', 2);
                        if (pair.Length == 2)
                            devices.Add(new Device { SerialNumber = pair[0].Trim(), PortName = pair[1].Trim() });
                    }
                }
                return devices;
            }
        }

        public bool IsOpen
        {
            get { lock (tableLock) { return openDevice != null; } }
        }

        public FT_STATUS GetNumberOfDevices(ref UInt32 devcount)
        {
            lock (tableLock)
            {
                devcount = (UInt32)Devices.Count;
                return FT_STATUS.FT_OK;
            }
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            lock (tableLock)
            {
                if (devicelist.Length < Devices.Count)
                    return FT_STATUS.FT_INVALID_PARAMETER;
                for (int i = 0; i < Devices.Count; i++)
                    devicelist[i] = new FT_DEVICE_INFO_NODE { SerialNumber = Devices[i].SerialNumber };
                return FT_STATUS.FT_OK;
            }
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            lock (tableLock)
            {
                Device device = Devices.FirstOrDefault(d => d.SerialNumber == serialnumber);
                if (device == null)
                    return FT_STATUS.FT_DEVICE_NOT_FOUND;
                if (device.Owner != null)
                    return FT_STATUS.FT_DEVICE_NOT_OPENED;
                if (openDevice != null)
                    openDevice.Owner = null;
                device.Owner = this;
                openDevice = device;
                return FT_STATUS.FT_OK;
            }
        }

        public FT_STATUS Close()
        {
            lock (tableLock)
            {
                if (openDevice == null)
                    return FT_STATUS.FT_INVALID_HANDLE;
                openDevice.Owner = null;
                openDevice = null;
                return FT_STATUS.FT_OK;
            }
        }

        public FT_STATUS GetCOMPort(out string ComPortName)
        {
            lock (tableLock)
            {
                ComPortName = openDevice == null ? "" : openDevice.PortName;
                return openDevice == null ? FT_STATUS.FT_INVALID_HANDLE : FT_STATUS.FT_OK;
            }
        }

        public FT_STATUS SetBaudRate(UInt32 BaudRate)
        {
            if (BaudRate == 0)
                return FT_STATUS.FT_INVALID_BAUD_RATE;
            return Report("baud rate", BaudRate);
        }

        public FT_STATUS SetLatency(byte Latency)
        {
            return Report("latency", Latency);
        }

        public FT_STATUS SetTimeouts(UInt32 ReadTimeout, UInt32 WriteTimeout)
        {
            return Report("timeouts", ReadTimeout + "/" + WriteTimeout);
        }

        /// <summary>
        /// Returns at once with as many looped-back bytes as there are, up to numBytesToRead.
        /// </summary>
        public FT_STATUS Read(byte[] dataBuffer, UInt32 numBytesToRead, ref UInt32 numBytesRead)
        {
            lock (tableLock)
            {
                numBytesRead = 0;
                if (openDevice == null)
                    return FT_STATUS.FT_INVALID_HANDLE;
                while (numBytesRead < numBytesToRead && numBytesRead < dataBuffer.Length && openDevice.Loopback.Count > 0)
                    dataBuffer[numBytesRead++] = openDevice.Loopback.Dequeue();
                return FT_STATUS.FT_OK;
            }
        }

        public FT_STATUS Write(byte[] dataBuffer, Int32 numBytesToWrite, ref UInt32 numBytesWritten)
        {
            lock (tableLock)
            {
                numBytesWritten = 0;
                if (openDevice == null)
                    return FT_STATUS.FT_INVALID_HANDLE;
                foreach (byte b in dataBuffer.Take(numBytesToWrite))
                {
                    openDevice.Loopback.Enqueue(b);
                    numBytesWritten++;
                }
                return FT_STATUS.FT_OK;
            }
        }

        private FT_STATUS Report(string setting, object value)
        {
            lock (tableLock)
            {
                if (openDevice == null)
                    return FT_STATUS.FT_INVALID_HANDLE;
                Console.Error.WriteLine("FTD2XX stub: {0} ({1}) {2} {3}", openDevice.SerialNumber, openDevice.PortName, setting, value);
                return FT_STATUS.FT_OK;
            }
        }
    }
}
