/*
 * Something whose counted state can be reset to zero.
 */
namespace OblaLia.CommunicationClassLibrary
{
    /// <summary>
    /// Clears what was counted.
    /// </summary>
    public interface IClearable
    {
        void Clear();
    }
}
