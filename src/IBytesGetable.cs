/*
 * The consumer side of byte traffic: GetBytes has the shape of BytesTransferedEventHandler, so it
 * can be attached to any IBytesDeliverable.
 */
namespace OblaLia.CommunicationClassLibrary
{
    /// <summary>
    /// Takes bytes delivered by an IBytesDeliverable.
    /// </summary>
    public interface IBytesGetable
    {
        void GetBytes(object sender, BytesTransferEventArgs e);
    }
}
