/*
 * Event-driven version of SerialPortCommunication: instead of polling, it subscribes to the
 * SerialPort DataReceived event after a successful open and reads whatever is buffered inside the
 * handler. The inherited receive thread runs an empty Receive and ends at once.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
namespace OblaLia.CommunicationClassLibrary
{
    public class InstantReceiveSerialPortCommunication : SerialPortCommunication
    {
        private bool irpcAlreadyDisposed = false;
        public InstantReceiveSerialPortCommunication(int readBuffer)
            : base(readBuffer)
        {

        }
        public override bool EstablishCommunication(params object[] arguments)
        {
            bool result = base.EstablishCommunication(arguments);
            if (result)
            {
                // Subscribed on each open, because each EstablishCommunication creates a new
                // SerialPort.
                serialPort.DataReceived += new SerialDataReceivedEventHandler(OnDataReceived);
            }
            return result;
        }
        public override bool EndCommunication()
        {
            // Removal with a new delegate instance works because delegate removal matches on
            // target and method.
            if (serialPort != null)
                serialPort.DataReceived -= new SerialDataReceivedEventHandler(OnDataReceived);
            return base.EndCommunication();
        }
        protected override void Receive()
        {
            
        }
        private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                int numToRead;
                // Reads once per event rather than looping; bytes that arrive afterwards raise
                // another event.
                if ((numToRead = serialPort.BytesToRead) > 0)
                {
                    byte[] recvData = new byte[numToRead];
                    numToRead = serialPort.Read(recvData, 0, numToRead);
                    OnReceivingBytes(recvData, (UInt32)numToRead);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + "\r\n" + ex.StackTrace);
                IsConnected = false;
            }
        }
        protected override void Dispose(bool disposing)
        {
            if (irpcAlreadyDisposed) return;

            // Detaches the handler before base disposal releases the port.
            if (disposing)
            {
                if (serialPort != null)
                    serialPort.DataReceived -= new SerialDataReceivedEventHandler(OnDataReceived);
            }

            base.Dispose(disposing);
            irpcAlreadyDisposed = true;
        }
    }
}
