/*
 * Carries one batch of parsed frames to FramesReceived handlers, keeping the given collection as
 * it is rather than copying it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OblaLia.CommunicationClassLibrary
{
    /// <summary>
    /// Holds frames from event.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class FrameReceivedEventArgs<T> : EventArgs
    {

        /// <summary>
        /// Frames accesor.
        /// </summary>
        public IEnumerable<T> Frames { get; private set; }
        /// <summary>
        /// Creates with frames.
        /// </summary>
        /// <param name="frames"></param>
        public FrameReceivedEventArgs(IEnumerable<T> frames)
        {
            // Only the reference is stored, so the collection must not be changed after the event
            // is raised; FrameParser starts a new list for each batch for this reason.
            Frames = frames;
        }
    }
}
