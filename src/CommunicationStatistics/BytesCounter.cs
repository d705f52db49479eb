/*
 * Counts bytes by adding the length of each transferred array to both the running total and the
 * per-interval sum that the base timer turns into bytes per second.
 */
namespace OblaLia.CommunicationClassLibrary.CommunicationStatistics
{
    public class BytesCounter : Counter , IBytesGetable
    {
        public BytesCounter(int timeInterval = 1000)
            :base(timeInterval)
        {
        }
        /// <summary>
        /// Its shape matches the (sender, BytesTransferEventArgs) events raised by BytesDeliverer,
        /// so it can be attached to either direction's deliverer.
        /// </summary>
        public virtual void GetBytes(object sender, BytesTransferEventArgs e)
        {
            CountedNumber+=e.Data.Length;
            sumPerTimeInterval += (ulong)e.Data.Length;
        }
    }
}
