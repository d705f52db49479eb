/*
 * Raises one BytesTransfered event for a single direction of traffic. The overloads either wrap
 * the given bytes in new args, which copies them, or pass existing args through unchanged.
 */
namespace OblaLia.CommunicationClassLibrary
{
    class BytesDeliverer : IBytesDeliverable
    {
        public event BytesTransferedEventHandler BytesTransfered;

        internal void OnTransferingBytes(byte[] data)
        {
            var tmp = BytesTransfered;
            if (tmp != null) tmp(this, new BytesTransferEventArgs(data));
        }

        /// <summary>
        /// The uint length is cast to int; BytesTransferEventArgs then copies that many leading
        /// bytes, or none if it exceeds the array.
        /// </summary>
        internal void OnTransferingBytes(byte[] data, uint length)
        {
            var tmp = BytesTransfered;
            if (tmp != null) tmp(this, new BytesTransferEventArgs(data, (int)length));
        }

        internal void OnTransferingBytes(BytesTransferEventArgs e)
        {
            var tmp = BytesTransfered;
            // No new args are built here, so every handler receives the same instance.
            if (tmp != null) tmp(this, e);
        }
    }
}
