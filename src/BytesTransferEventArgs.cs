/*
 * Carries the bytes of one transfer as a private copy, so the sender may reuse its buffer. The
 * same array is handed to every handler through Data, so a handler that changes it changes what
 * later handlers see.
 */
using System;

namespace OblaLia.CommunicationClassLibrary
{
    public class BytesTransferEventArgs : EventArgs
    {
        private byte[] data;

        /// <summary>
        /// Return array of bytes. Array is whole of transfered bytes.
        /// </summary>
        public byte[] Data { get { return data; } }

        /// <summary>
        /// Create args with a copy of the given bytes.
        /// </summary>
        /// <param name="data"></param>
        public BytesTransferEventArgs(byte[] data)
        {
            this.data = new byte[data.Length];
            // Copying here means a later write into the caller's buffer cannot change data already
            // delivered.
            Buffer.BlockCopy(data, 0, this.data, 0, data.Length);
        }

        public BytesTransferEventArgs(byte[] data,int length)
        {
            // A length longer than the array gives an empty payload instead of throwing.
            if (length > data.Length)
            {
                this.data = new byte[0];
            }
            else
            {
                this.data = new byte[length];
                // Only the first length bytes are kept, for example length 3 from a 64-byte read
                // buffer.
                Buffer.BlockCopy(data, 0, this.data, 0, length);
            }
        }
    }
}
