/*
 * Acts as a single-client TCP server. EstablishCommunication starts a listener and marks the
 * channel connected. A thread started in the constructor then accepts a client and loops, flushing
 * the send queue to the network stream and reading any available bytes. On a stream error it
 * restarts the listener and goes back to accepting a new client, and a write error also discards
 * the queued data. Send only queues copies, so callers never touch the stream directly.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace OblaLia.CommunicationClassLibrary
{
    public class TCPIPCommunication : BasicCommunication
    {
        private Thread mainTask;
        private TcpClient client;
        private NetworkStream networkStream;
        private TcpListener listener;

        private bool isConnected;
        private ConcurrentQueue<byte[]> sendQueue = new ConcurrentQueue<byte[]>();

        private bool running = true;
        public TCPIPCommunication()
        {
            mainTask = new Thread(SendAndReceive);
            // Not a background thread, unlike the serial channels' threads, so it can keep the
            // process alive while it loops.
            mainTask.Start();
        }
        public override bool EstablishCommunication(params object[] arguments)
        {
            IPAddress iPAddress;
            if (arguments != null && arguments.Length >= 1 && arguments[0] is IPAddress)
            {
                iPAddress = arguments[0] as IPAddress;
            }
            else
                iPAddress = IPAddress.Any;

            int port;
            if (arguments != null && arguments.Length >= 2 && arguments[1] is int)
            {
                port = (int)arguments[1];
            }
            else
                port = 5000;
            
            IPEndPoint ipLocalEndPoint = new IPEndPoint(iPAddress, port);
            
            listener = new TcpListener(ipLocalEndPoint);
            listener.Start();

            
            // Connected here means listening: no client has been accepted yet, and queued data
            // waits until one is.
            IsConnected = true;
            return true;


        }

        public override bool EndCommunication()
        {
            // Cleared first so the worker's inner loop ends; stopping the listener frees the port
            // and cuts off an accept that waits for a client.
            IsConnected = false;
            if (client != null)
            {
                FirePreviewDicconnected();
                client.Close();
            }
            if (listener != null)
                listener.Stop();
            return true;
        }

        public override bool Send(byte[] data, uint bytesToWrite)
        {
            // The copy lets callers reuse data at once, and only the first bytesToWrite bytes are
            // sent; like the serial channel, a count larger than the array is refused.
            if (data.Length < bytesToWrite)
                return false;
            byte[] dataCopy = new byte[bytesToWrite];
            Buffer.BlockCopy(data, 0, dataCopy, 0, (int)bytesToWrite);

            if (IsConnected)
            {
                sendQueue.Enqueue(dataCopy);
                return true;
            }
            else
                return false;
        }

        public override bool IsConnected
        {
            get { return isConnected; }
            // Unlike the serial channels, this setter raises no change notification.
            protected set { isConnected = value; }
        }

        private void SendAndReceive()
        {
            byte[] receivingBuffer = new byte[1024];
            int numRecv = 0;
            while (running)
            {
                Thread.Sleep(10);
                if (IsConnected)
                {
                    // Blocks until a client connects, and only one client is served at a time, so
                    // the previous one is closed first; an accept cut off by EndCommunication goes
                    // back to the running check.
                    try
                    {
                        if (client != null)
                            client.Close();
                        client = listener.AcceptTcpClient();
                        networkStream = client.GetStream();
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                }
                while (IsConnected)
                {
                    try
                    {
                        byte[] tmpToSend;
                        // Empties the whole queue before reading, so outgoing data goes first on
                        // each pass.
                        while (sendQueue.TryDequeue(out tmpToSend))
                        {
                            if (tmpToSend != null)
                            {
                                networkStream.Write(tmpToSend, 0, tmpToSend.Length);
                                OnSendingBytes(tmpToSend);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Replacing the queue discards pending sends, and restarting the listener
                        // lets the outer loop accept a new client.
                        sendQueue = new ConcurrentQueue<byte[]>();
                        listener.Stop();
                        listener.Start();
                        break;
                    }

                    try
                    {
                        // A client that has left, or only stopped sending, makes its socket
                        // readable with nothing to read; it is left once another client waits.
                        if (client.Client.Poll(0, SelectMode.SelectRead) && client.Available == 0 && listener.Pending())
                            break;
                        if (!networkStream.DataAvailable)
                            networkStream = client.GetStream();
                    }
                    catch (Exception)
                    {
                        listener.Stop();
                        listener.Start();
                        break;
                    }


                    // Each read takes up to 1024 bytes into one reused buffer, so handlers always
                    // see the same array with numRecv valid bytes; a failed read, or a stream
                    // closed by EndCommunication, leaves the client like the checks above.
                    try
                    {
                        while (networkStream.DataAvailable)
                        {
                            numRecv = networkStream.Read(receivingBuffer, 0, receivingBuffer.Length);
                            if (numRecv > 0)
                                OnReceivingBytes(receivingBuffer, (uint)numRecv);
                        }
                    }
                    catch (Exception)
                    {
                        listener.Stop();
                        listener.Start();
                        break;

                    }
                    Thread.Sleep(1);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Lets both worker loops end at their next check before the base class disposes.
            running = false;
            base.Dispose(disposing);
        }
    }
}
