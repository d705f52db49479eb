/*
 * Parses bytes into frames on a dedicated thread. GetBytes, called on the sender's thread, only
 * queues each chunk. The background thread takes chunks in order, feeds them to a
 * FrameParserHelper that keeps partial frames between chunks, and raises FramesReceived with the
 * frames found in each chunk. Dispose stops the loop and closes the queue.
 */
using OblaLia.CommunicationClassLibrary;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace OblaLia.CommunicationClassLibrary
{
    public class FrameParser<T> : IFrameParsable<T>, IFrameDeliverable<T>, IBytesGetable, IDisposable
    {
        /// <summary>
        /// The queue hands chunks from the delivering thread to the parsing thread and keeps their
        /// order.
        /// </summary>
        protected BlockingCollection<byte[]> dataQueue = new BlockingCollection<byte[]>();
        protected bool isRunning = true;
        private System.Threading.Thread mainTask;
        protected FrameParserHelper<T> frameParserHelper;
        private bool alreadyDisposed = false;

        /// <summary>
        /// Manipulates on the result of parser.
        /// </summary>
        public IFrameParsingFactory<T> FrameFactory
        {
            protected get { return frameParserHelper.FrameFactory; }
            set { frameParserHelper.FrameFactory = value; }
        }

        public FrameParser(IFrameParsingFactory<T> frameFactory)
        {
            frameParserHelper = new FrameParserHelper<T>(frameFactory);

            mainTask = new System.Threading.Thread(Run);
            mainTask.Priority = System.Threading.ThreadPriority.AboveNormal;
            // A background thread does not keep the process alive if Dispose is never called.
            mainTask.IsBackground = true;
            mainTask.Start();

        }

        protected virtual void Run()
        {
            List<T> frames = new List<T>();
            // This blocks while the queue is empty and ends once CompleteAdding has been called
            // and the queue is drained.
            foreach (byte[] data in dataQueue.GetConsumingEnumerable())
            {
                DirectlyParse(data, frames);
                if (frames.Any())
                {
                    DeliverFrames(frames);
                    // A new list is made after delivery because the event args hold this list
                    // itself, so reusing it would change frames that handlers still hold.
                    frames = new List<T>();
                }

                // After Dispose the loop stops following the next chunk it handles, so chunks
                // still queued are dropped.
                if (!isRunning)
                {
                    break;
                }
            }
        }

        protected virtual void DirectlyParse(byte[] data, List<T> frameList)
        {
            int parsedFramesNumber;
            frameList.AddRange(frameParserHelper.GetBytes(data, out parsedFramesNumber));
        }

        #region IBytesGetable&IFrameDeliverable
        public void GetBytes(object sender, BytesTransferEventArgs e)
        {
            // Once Dispose has completed the queue, BlockingCollection.Add throws
            // InvalidOperationException, so no bytes may be delivered after disposal.
            dataQueue.Add(e.Data);
        }
        public event FrameReceivedEventHandler<T> FramesReceived;
        protected void DeliverFrames(List<T> frames)
        {
            FrameReceivedEventHandler<T> handler = FramesReceived;
            // Handlers run on the parser thread, not on the thread that delivered the bytes.
            if (handler != null) handler(this, new FrameReceivedEventArgs<T>(frames));
        }
        #endregion
        #region IDisposable
        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (alreadyDisposed) return;
            if (disposing)
            {
                isRunning = false;
                dataQueue.CompleteAdding();
            }
            alreadyDisposed = true;
        }
        #endregion


    }
}
