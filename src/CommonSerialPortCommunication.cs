/*
 * Polling receiver for SerialPortCommunication: every millisecond while connected, it drains
 * whatever the port has buffered into fresh arrays and passes each one to OnReceivingBytes.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Threading;

namespace OblaLia.CommunicationClassLibrary
{
    public class CommonSerialPortCommunication : SerialPortCommunication
    {
        public CommonSerialPortCommunication(int bufferSize = 8000) : base(bufferSize)
        {
        }


        protected override void Receive()
        {
            while (running)
            {
                if (isConnected)
                {
                    try
                    {
                        int numToRead;
                        // Each chunk gets its own array sized to BytesToRead, so handlers may keep
                        // it; any read exception marks the channel disconnected.
                        while ((numToRead = serialPort.BytesToRead) > 0)
                        {
                            byte[] recvData = new byte[numToRead];
                            numToRead = serialPort.Read(recvData, 0, numToRead);
                            OnReceivingBytes(recvData, (UInt32)numToRead);
                        }
                    }
                    catch
                    {
                        IsConnected = false;
                    }
                }
                Thread.Sleep(1);
            }
        }

    }
}
