/*
 * What the caller of the frame parsers supplies: the sync run that starts a frame and the code that
 * builds one frame from bytes. FrameParserHelper finds the run and hands the buffer, starting at the
 * run, to CreateFrame.
 */
using System.Collections.Generic;

namespace OblaLia.CommunicationClassLibrary
{
    /// <summary>
    /// Describes frames of type T for FrameParserHelper.
    /// </summary>
    public interface IFrameParsingFactory<T>
    {
        /// <summary>
        /// How many equal sync bytes in a row start a frame.
        /// </summary>
        int SynchLength { get; }

        /// <summary>
        /// The values a sync byte may take.
        /// </summary>
        byte[] SynchValues { get; }

        /// <summary>
        /// Builds a frame from data, which starts at the sync run. Returns true when frame holds a
        /// frame to deliver; bytesUsed tells how many bytes to drop, and 0 means the frame is not
        /// complete yet.
        /// </summary>
        bool CreateFrame(List<byte> data, out T frame, out int bytesUsed);
    }
}
