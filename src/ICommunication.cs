/*
 * The contract of a byte transport as its users see it: open with transport-specific arguments,
 * close, send, and ask whether it is connected. BasicCommunication implements it; AutoConnecter and
 * ContinousSender work through it.
 */
namespace OblaLia.CommunicationClassLibrary
{
    /// <summary>
    /// Opens, closes and sends through one communication channel.
    /// </summary>
    public interface ICommunication
    {
        /// <summary>
        /// Returns true if communication is being processed.
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        /// Opens the channel; each implementation defines what the arguments mean.
        /// </summary>
        bool EstablishCommunication(params object[] arguments);

        /// <summary>
        /// Closes the channel.
        /// </summary>
        bool EndCommunication();

        /// <summary>
        /// Sends the first bytesToWrite bytes of data.
        /// </summary>
        bool Send(byte[] data, uint bytesToWrite);
    }
}
