/*
 * Marks a parser that turns bytes into frames of type T.
 */
namespace OblaLia.CommunicationClassLibrary
{
    /// <summary>
    /// Parser from bytes to frames.
    /// </summary>
    public interface IFrameParsable<T>
    {
    }
}
