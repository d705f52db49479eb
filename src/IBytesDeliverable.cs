/*
 * The event side of byte traffic: a deliverer raises BytesTransfered with the bytes of one
 * transfer, and consumers such as counters or frame parsers subscribe to it.
 */
namespace OblaLia.CommunicationClassLibrary
{
    /// <summary>
    /// Handles the bytes of one transfer.
    /// </summary>
    public delegate void BytesTransferedEventHandler(object sender, BytesTransferEventArgs e);

    /// <summary>
    /// Raises an event after transfering bytes.
    /// </summary>
    public interface IBytesDeliverable
    {
        event BytesTransferedEventHandler BytesTransfered;
    }
}
