/*
 * The consumer side of parsed frames: GetFrames has the shape of FrameReceivedEventHandler, so it
 * can be attached to any IFrameDeliverable.
 */
namespace OblaLia.CommunicationClassLibrary
{
    /// <summary>
    /// Takes frames delivered by an IFrameDeliverable.
    /// </summary>
    public interface IFrameGetable<T>
    {
        void GetFrames(object sender, FrameReceivedEventArgs<T> e);
    }
}
