/*
 * Base class for System.IO.Ports channels: it opens and configures a SerialPort from loosely typed
 * arguments, writes under a shared lock and watches for the port closing, while subclasses supply
 * Receive. The constructor starts a connection-tracking thread and a highest-priority receive
 * thread, and both loop until Dispose clears running. EstablishCommunication, EndCommunication,
 * Send and Dispose all lock synchObject, so opening, closing and writing never overlap.
 * IsConnected is the flag every loop and subclass checks before touching serialPort.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;
namespace OblaLia.CommunicationClassLibrary
{
    public abstract class SerialPortCommunication:BasicCommunication
    {
        /// <summary>
        /// Cleared only by Dispose; the loops in this class and its subclasses test it on every
        /// pass.
        /// </summary>
        protected bool running = true;
        /// <summary>
        /// Shared with subclasses; it guards the serialPort reference during open, close, write and
        /// dispose.
        /// </summary>
        protected object synchObject = new object();
        protected SerialPort serialPort;
        protected bool isConnected = false;

        private Thread receivingTask, trackConnectionTask;
        private bool alreadyDisposed = false;
        /// <summary>
        /// Applied to SerialPort.ReadBufferSize on every open; the default is 8000 bytes.
        /// </summary>
        private int bufferSize;
        public SerialPortCommunication(int bufferSize = 8000)
        {
            this.bufferSize = bufferSize;
            // Receive is abstract, so this thread runs the subclass override; it is started after
            // the tracking thread.
            receivingTask = new Thread(Receive);
            receivingTask.IsBackground = true;
            receivingTask.Priority = ThreadPriority.Highest;
            
            trackConnectionTask = new Thread(TrackConnection);
            trackConnectionTask.IsBackground = true;
            trackConnectionTask.Start();

            receivingTask.Start();
        }
        protected virtual void TrackConnection()
        {
            while (running)
            {
                if (isConnected)
                {
                    try
                    {
                        // A null port, or one that has closed, clears IsConnected on the next 500
                        // ms check.
                        if (serialPort == null || !serialPort.IsOpen)
                            IsConnected = false;
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine(ex.StackTrace);
                        IsConnected = false;
                    }
                }
                Thread.Sleep(500);
            }
        }
        public override bool EstablishCommunication(params object[] arguments)
        {
            EndCommunication();
            lock (synchObject)
            {
                // Once disposed, the object cannot be reopened.
                if (alreadyDisposed)
                    return false;
                if (arguments != null && arguments.Length >= 1 && arguments[0] is String)
                {
                    string comName = arguments[0] as String;
                    int baudRate;
                    Parity parity = Parity.None;
                    int dataBits = 0;
                    StopBits stopBits = StopBits.None;

                    bool hasParity = false, hasDataBits = false, hasStopBits = false;
                    // Arguments are [0] the port name, [1] the baud rate as int (default 9600),
                    // [2] a Parity, [3] the data bits as int and [4] a StopBits; an entry of the
                    // wrong type counts as absent.
                    if (arguments.Length >= 2 && arguments[1] is int)
                    {
                        baudRate = (int)arguments[1];
                    }
                    else
                        baudRate = 9600;

                    if (arguments.Length >= 3 && arguments[2] is Parity)
                    {
                        parity = (Parity)arguments[2];
                        hasParity = true;
                    }

                    if (arguments.Length >= 4 && arguments[3] is int)
                    {

                        dataBits = (int)arguments[3];
                        hasDataBits = true;
                    }
                    if (arguments.Length >= 5 && arguments[4] is StopBits)
                    {
                        stopBits = (StopBits)arguments[4];
                        hasStopBits = true;
                    }

                    // Called while this thread already holds synchObject; the lock is reentrant
                    // for the same thread, so the call does not block.
                    EndCommunication();

                    try
                    {
                        // Picks the fullest SerialPort constructor the given settings allow,
                        // taking them only in order, so stop bits without data bits, or data bits
                        // without parity, are ignored; for example ("COM1", 115200, Parity.Even,
                        // 8) opens with SerialPort's default of one stop bit.
                        if (hasParity && hasDataBits && hasStopBits)
                            serialPort = new SerialPort(comName, baudRate, parity, dataBits, stopBits);
                        else
                            if (hasParity && hasDataBits)
                                serialPort = new SerialPort(comName, baudRate, parity, dataBits);
                            else
                                if (hasParity)
                                    serialPort = new SerialPort(comName, baudRate, parity);
                                else
                                    serialPort = new SerialPort(comName, baudRate);


                        // The 10 ms write timeout makes Send fail quickly with a TimeoutException
                        // rather than hold the lock; RTS is raised when the port opens.
                        serialPort.ReadBufferSize = bufferSize;
                        serialPort.WriteTimeout = 10;
                        serialPort.RtsEnable = true;
                        serialPort.Open();

                    }
                    catch (Exception ex)
                    {
                        // An invalid name, a port already in use or a bad setting all end up here
                        // with IsConnected false.
                        Debug.WriteLine(ex.Message + "\r\n" + ex.StackTrace);
                        IsConnected = false;
                        return false;
                    }
                    try
                    {
                        
                        // Sets and returns the connected flag in one step, which also raises the
                        // change notification.
                        return IsConnected= serialPort.IsOpen;
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine(ex.Message + "\r\n" + ex.StackTrace);
                        return false;
                    }
                }
            }
            return false;
        }
        protected abstract void Receive();
        

        public override bool EndCommunication()
        {
            
            lock (synchObject)
            {
                try
                {
                    // After disposal the field still refers to the disposed port, which the
                    // tracking thread then reads as not open.
                    if (serialPort != null)
                    {
                        FirePreviewDicconnected();
                        serialPort.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.Message + "\r\n" + ex.StackTrace);
                    return false;
                }
                finally
                {
                    // Runs on both paths, so even a failed dispose leaves the channel marked
                    // disconnected.
                    IsConnected = false;
                }
            }

            return true;
            
        }

        public override bool Send(byte[] data, uint bytesToWrite)
        {
            // Refuses the write when disconnected or when bytesToWrite is larger than the array;
            // for example, a 10-byte array with bytesToWrite 12 returns false without touching the
            // port.
            if (isConnected && data.Length >= bytesToWrite)
            {
                lock (synchObject)
                {
                    try
                    {
                        serialPort.Write(data, 0, (int)bytesToWrite);
                    }
                    catch (TimeoutException ex)
                    {
                        Debug.WriteLine(ex.Message + "\r\n" + ex.StackTrace);
                        return false;
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine(ex.Message + "\r\n" + ex.StackTrace);
                        IsConnected = false;
                        return false;
                    }
                }
                // Raised outside the lock and only after a successful write.
                OnSendingBytes(data, bytesToWrite);
                return true;
            }
            else
                return false;
        }

        public override bool IsConnected
        {
            get { return isConnected; }
            protected set
            {
                isConnected = value;
                OnPropertyChanged("IsConnected");
            }
        }
        /// <summary>
        /// Runs only once because of alreadyDisposed. The port is disposed only when disposing is
        /// true; the finalizer path just stops the loops.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            lock (synchObject)
            {
                if (alreadyDisposed)
                    return;


                if (disposing)
                {
                    if (serialPort != null)
                    {
                        serialPort.Dispose();
                    }

                }
                running = false;
                alreadyDisposed = true;
            }
        }

        /// <summary>
        /// Calls Dispose(false), which leaves the SerialPort alone and only clears running.
        /// </summary>
        ~SerialPortCommunication()
        {
            Dispose(false);
        }
    }
}
