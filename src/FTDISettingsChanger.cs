/*
 * Walks every attached FTDI device and opens it by serial number; for each device whose COM port
 * name appears in comNames it sets the latency timer to 1, and every device it opens is closed
 * again. It returns quietly when enumeration fails or no device is attached.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using FTD2XX_NET;
namespace OblaLia.CommunicationClassLibrary
{
    public class FTDISettingsChanger
    {

        public void ChangeCOMSettings(IEnumerable<String> comNames)
        {
            UInt32 numberOfDevices = 0;
            FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;
            FTDI device = new FTDI();
            ftStatus = device.GetNumberOfDevices(ref numberOfDevices);
            if (ftStatus != FTDI.FT_STATUS.FT_OK) { return; }

            if (numberOfDevices == 0)
                return;
            FTDI.FT_DEVICE_INFO_NODE[] deviceData = new FTDI.FT_DEVICE_INFO_NODE[numberOfDevices];

            ftStatus = device.GetDeviceList(deviceData);
            if (ftStatus == FTDI.FT_STATUS.FT_OK)
            {
                for (UInt32 i = 0; i < numberOfDevices; i++)
                {
                    ftStatus = device.OpenBySerialNumber(deviceData[i].SerialNumber);
                    if (ftStatus == FTDI.FT_STATUS.FT_OK)
                    {
                        string comPort;
                        ftStatus = device.GetCOMPort(out comPort);
                        // Names must match exactly, case included, so "COM3" matches but "com3"
                        // does not.
                        if(ftStatus == FTDI.FT_STATUS.FT_OK && 
                            comNames.FirstOrDefault(x=>x == comPort) != null)
                        {
                            ftStatus = device.SetLatency(1);
                        }
                        // Closed whether or not the port matched and whether or not the latency
                        // call succeeded.
                        device.Close();
                    }
                }
            }
        }
    }
}
