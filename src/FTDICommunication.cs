/*
 * Drives a USB-serial adapter through the FTD2XX driver. EstablishCommunication finds the device
 * whose COM port name matches the requested one, then sets its baud rate, latency and timeouts and
 * sets IsConnected. The constructor starts two background threads that run for the object's whole
 * life: one polls Read and hands each chunk to OnReceivingBytes, and the other checks every 500 ms
 * that the device is still open. Both loops read the shared connected flag. Send serialises writes
 * under synchObject, and Dispose clears running so both loops exit on their next pass, then ends
 * the communication.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using FTD2XX_NET;
namespace OblaLia.CommunicationClassLibrary
{
    public class FTDICommunication : BasicCommunication, IDisposable
    {
        private FTDI myFtdiDevice = new FTDI();
        /// <summary>
        /// Largest number of bytes a single Read in the receive loop asks for.
        /// </summary>
        private const UInt32 ReceiveDataBufferSize = 256;
        private bool isConnected = false;
        private Thread receivingTask, trackConnectionTask;
        private object synchObject = new object();

        protected bool running = true;
        /// <summary>
        /// One array reused for every read, so OnReceivingBytes always gets this same array, and
        /// only its first receivedBytes entries are valid for that call.
        /// </summary>
        private byte[] receiveDataBuffer = new byte[ReceiveDataBufferSize];
        public FTDICommunication()
        {
            // The threads start before any connection exists, and both loops stay idle until
            // IsConnected becomes true.
            receivingTask = new Thread(Receive);
            receivingTask.IsBackground = true;
            receivingTask.Start();

            trackConnectionTask = new Thread(TrackConnection);
            trackConnectionTask.IsBackground = true;
            trackConnectionTask.Start();

        }


        protected virtual void Receive()
        {
            FTDI.FT_STATUS ftStatus;
            UInt32 receivedBytes = 0;
            while (running)
            {
                if (IsConnected)
                {
                    // Drains the driver for as long as a read succeeds and returns bytes, so a
                    // burst larger than 256 bytes arrives as several callbacks; a zero-byte or
                    // failed read drops back to the 1 ms sleep.
                    while ((ftStatus = myFtdiDevice.Read(receiveDataBuffer, ReceiveDataBufferSize, ref receivedBytes)) == FTDI.FT_STATUS.FT_OK && receivedBytes != 0)
                    {
						OnReceivingBytes(receiveDataBuffer, receivedBytes);
                    }
                }
                Thread.Sleep(1);
            }
        }
        protected virtual void TrackConnection()
        {
            while (running)
            {
                if (isConnected)
                {
                    try
                    {
                        // A device that is no longer open, or an exception from the check, both
                        // count as a lost connection.
                        if (!myFtdiDevice.IsOpen)
                            IsConnected = false;
                    }
                    catch
                    {
                        IsConnected = false;
                    }
                }
                Thread.Sleep(500);
            }
        }
        public override bool EstablishCommunication(params object[] arguments)
        {
            // Closes any earlier connection first, so a repeat call switches to the new device.
            EndCommunication();
            if (arguments != null && arguments.Length >= 1 && arguments[0] is String)
            {
                string comName = arguments[0] as String;
                UInt32 baudRate;
                // Arguments are [0] the COM name, [1] an optional baud rate as int or UInt32
                // (default 9600) and [2] an optional latency as byte (default 1); a value of any
                // other type falls back to the default.
                if (arguments.Length >= 2 && (arguments[1] is int || arguments[1] is UInt32))
                    baudRate = (UInt32)Convert.ChangeType(arguments[1], typeof(UInt32));
                else
                    baudRate = 9600;
                byte latency = 1;
                if (arguments.Length >= 3 && arguments[2] is byte)
                    latency = (byte)arguments[2];

                EndCommunication();

                UInt32 numberOfDevices = 0;
                FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;
                ftStatus = myFtdiDevice.GetNumberOfDevices(ref numberOfDevices);
                if (ftStatus != FTDI.FT_STATUS.FT_OK) { return false; }

                if (numberOfDevices == 0)
                    return false ;
                FTDI.FT_DEVICE_INFO_NODE[] deviceData = new FTDI.FT_DEVICE_INFO_NODE[numberOfDevices];

                ftStatus = myFtdiDevice.GetDeviceList(deviceData);
                if (ftStatus == FTDI.FT_STATUS.FT_OK)
                {
                    // Opens each enumerated device in turn and asks for its COM port; a device
                    // that does not match is closed before the next one is tried.
                    for (UInt32 i = 0; i < numberOfDevices; i++)
                    {
                        ftStatus = myFtdiDevice.OpenBySerialNumber(deviceData[i].SerialNumber);
                        if (ftStatus == FTDI.FT_STATUS.FT_OK)
                        {
                            string portName;
                            ftStatus = myFtdiDevice.GetCOMPort(out portName);
                            if (ftStatus == FTDI.FT_STATUS.FT_OK && comName == portName)
                            {
                                // IsConnected becomes true only if all three settings succeed,
                                // else the device is closed and the call fails; SetTimeouts(1, 1)
                                // sets 1 ms read and write timeouts so Read in the receive loop
                                // returns quickly.
                                if (myFtdiDevice.SetBaudRate(baudRate) == FTDI.FT_STATUS.FT_OK
                                    && myFtdiDevice.SetLatency(latency) == FTDI.FT_STATUS.FT_OK
                                    && myFtdiDevice.SetTimeouts(1, 1) == FTDI.FT_STATUS.FT_OK)
                                    IsConnected = true;
                                else
                                    myFtdiDevice.Close();
                                return IsConnected;
                            }
                        }
                        myFtdiDevice.Close();
                    }
                }

            }
            // Reached when no port name is given, when enumeration fails, or when no device
            // reports the requested COM name.
            return false;
        }

        public override bool EndCommunication()
        {
            try
            {
                // Runs even if nothing is open, and the finally clears IsConnected whether Close
                // succeeds or throws.
                FirePreviewDicconnected();
                myFtdiDevice.Close();
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                IsConnected = false;
            }
        }

        public override bool Send(byte[] data, uint bytesToWrite)
        {
            UInt32 writtenBytes = 0;
            FTDI.FT_STATUS writeStatus;
            lock (synchObject)
            {
                // Writes are serialised by synchObject. The send counts as a success only with an
                // OK status and every requested byte written, and only then is OnSendingBytes
                // called with the written count.
                writeStatus = myFtdiDevice.Write(data, (int)bytesToWrite, ref writtenBytes);

                if (writeStatus == FTDI.FT_STATUS.FT_OK && bytesToWrite == writtenBytes)
                {
                    OnSendingBytes(data, writtenBytes);
                    return true;
                }
                else
                {
                    return false;
                }

            }
        }

        public override bool IsConnected
        {
            get { return isConnected; }
            // Every assignment raises a change notification, even when the value is unchanged, and
            // the background threads can make such assignments.
            protected set
            {
                isConnected = value;
                OnPropertyChanged("IsConnected");
            }
        }

        public void Dispose()
        {
            // Stops both background loops after their current sleep and closes the device.
            running = false;
            EndCommunication();
        }
    }


}
