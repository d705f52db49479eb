/*
 * Parses frames synchronously on whatever thread delivers the bytes, with no queue or extra
 * thread. Each chunk goes straight to a FrameParserHelper, and FramesReceived is raised on that
 * same thread when the chunk completes at least one frame.
 */
using System.Linq;
using System.Text;

namespace OblaLia.CommunicationClassLibrary
{
    public class InstantFrameParser<T> : IFrameParsable<T>, IFrameDeliverable<T>, IBytesGetable
    {
        protected FrameParserHelper<T> frameParserHelper;

        /// <summary>
        /// Instant parser. Once bytes from provider are available, parser immediately changes it to FrameObjects.
        /// </summary>
        /// <param name="frameFactory"></param>
        public InstantFrameParser(IFrameParsingFactory<T> frameFactory)
        {
            // The helper keeps partial frames between chunks, so deliveries must not overlap on
            // different threads.
            frameParserHelper = new FrameParserHelper<T>(frameFactory);
        }

        #region IBytesGetable&IFrameDeliverable
        /// <summary>
        /// Bytes accesor.
        /// </summary>
        /// <param name="sender">Usually IBytesDeliverer.</param>
        /// <param name="e">Containing bytes.</param>
        public void GetBytes(object sender, BytesTransferEventArgs e)
        {
            int parsedFramesNumber;
            var framesArray = frameParserHelper.GetBytes(e.Data, out parsedFramesNumber);
            // The event is raised only when at least one frame was completed, so chunks that add
            // only partial data produce no event.
            if (parsedFramesNumber>0)
            {
                FrameReceivedEventHandler<T> handler = FramesReceived;
                if (handler != null) handler(this, new FrameReceivedEventArgs<T>(framesArray));
            }
        }

        /// <summary>
        /// Event triggerd after parsing frames. 
        /// </summary>
        public event FrameReceivedEventHandler<T> FramesReceived;
        #endregion
    }
}
