/*
 * Counts frames by adding the number of frames in each delivered batch to the running total and to
 * the per-interval sum that the base timer turns into frames per second.
 */
using System;
using System.Linq;

namespace OblaLia.CommunicationClassLibrary.CommunicationStatistics
{
    public class FramesCounter<T> : Counter ,IFrameGetable<T>
    {
        public FramesCounter(int timeInterval = 1000)
            : base(timeInterval)
        {
        }
        public virtual void GetFrames(object sender, FrameReceivedEventArgs<T> e)
        {
            // Frames is an IEnumerable, so Count() enumerates it here and again on the next line.
            CountedNumber += e.Frames.Count();
            sumPerTimeInterval += (ulong)e.Frames.Count();
        }
    }
}
