/*
 * The event side of parsed frames: a parser raises FramesReceived with the frames found in one
 * batch of bytes.
 */
namespace OblaLia.CommunicationClassLibrary
{
    /// <summary>
    /// Handles one batch of parsed frames.
    /// </summary>
    public delegate void FrameReceivedEventHandler<T>(object sender, FrameReceivedEventArgs<T> e);

    /// <summary>
    /// Raises an event after parsing frames.
    /// </summary>
    public interface IFrameDeliverable<T>
    {
        event FrameReceivedEventHandler<T> FramesReceived;
    }
}
