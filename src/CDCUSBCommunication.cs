/*
 * Adds queued sending on top of the polling serial receiver. Send copies the caller's bytes into a
 * BlockingCollection and returns at once, and a highest-priority background thread joins
 * everything queued into one serialPort.Write. Receiving works as in the base polling loop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace OblaLia.CommunicationClassLibrary
{
    public class CDCUSBCommunication : CommonSerialPortCommunication
    {
        private Thread sendingTask;
        private bool disposed;
        protected BlockingCollection<byte[]> sendQueue = new BlockingCollection<byte[]>();
        public CDCUSBCommunication(int bufferSize = 8000) :base(bufferSize)
        {
            sendingTask = new Thread(Send);
            sendingTask.Priority = ThreadPriority.Highest;
            sendingTask.IsBackground = true;
            sendingTask.Start();
        }
        public override bool Send(byte[] data, uint bytesToWrite)
        {
            if (isConnected && data.Length >= bytesToWrite)
            {
                // The copy lets the caller reuse its buffer right after the call, and only the
                // first bytesToWrite bytes are queued.
                var dataCopy = new byte[bytesToWrite];
                Buffer.BlockCopy(data, 0, dataCopy, 0, (int)bytesToWrite);
                sendQueue.Add(dataCopy);
                return true;
            }
            else
                return false;

        }
        protected override void Receive()
        {
            base.Receive();
        }
        /// <summary>
        /// Loops until running is cleared, checking the queue every millisecond.
        /// </summary>
        protected void Send()
        {
            while (running)
            {
                if (sendQueue.Any())
                {
                    List<byte> localList = new List<byte>();
                    byte[] data;
                    // Joins every queued chunk, so three 4-byte sends become one 12-byte write and
                    // one OnSendingBytes call; a failed write loses the whole batch and clears
                    // IsConnected.
                    while (sendQueue.TryTake(out data))
                        localList.AddRange(data);

                    try
                    {
                        var localData = localList.ToArray();
                        serialPort.Write(localData, 0, localData.Length);
                        OnSendingBytes(localData);
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine(ex.Message + "\r\n" + ex.StackTrace);
                        IsConnected = false;
                    }

                }
                Thread.Sleep(1);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposed) return;

            if (disposing)
            {
                // Blocks any further Add calls on the queue.
                sendQueue.CompleteAdding();
            }

            base.Dispose(disposing);
            disposed = true;
        }
    }
}
