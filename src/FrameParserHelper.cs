/*
 * Splits a byte stream into frames at runs of sync bytes. Each call appends bytes to a buffer kept
 * between calls. It then looks for SynchLength equal bytes in a row, all taken from SynchValues,
 * and drops anything before them. It passes the buffer, starting at the run, to
 * FrameFactory.CreateFrame, which reports how many bytes it used. Calls must not overlap, since
 * they share the buffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OblaLia.CommunicationClassLibrary
{
    /// <summary>
    /// Only used for parsing bytes to frames by evaluating synch bytes.
    /// </summary>
    public class FrameParserHelper<T>
    {
        /// <summary>
        /// Holds bytes not yet used, including a partial frame or the tail of a possible sync run,
        /// until the next call.
        /// </summary>
        List<byte> dataToParse = new List<byte>();
        /// <summary>
        /// Manipulates on the result of parser.
        /// </summary>
        public IFrameParsingFactory<T> FrameFactory { internal get; set; }

        /// <summary>
        /// Only used for parsing bytes to frames by evaluating synch bytes.
        /// </summary>
        /// <param name="frameFactory">Factory with flow controling functions.</param>
        public FrameParserHelper(IFrameParsingFactory<T> frameFactory)
        {
            FrameFactory = frameFactory;
        }

        /// <summary>
        /// Method parse data to frames. Used in DataReceived event to parse packages from device.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public IEnumerable<T> GetBytes(byte[] data, out int parsedFramesNumber)
        {
            List<T> frames = new List<T>();

            //estimation variables
            int currentIndex = 0;
            bool overFrameYet = false;

            dataToParse.AddRange(data);

            // At least SynchLength + 1 bytes are needed, so a buffer holding only a possible sync
            // run waits for more data.
            while (dataToParse.Count > FrameFactory.SynchLength)
            {
                //jumping through synch bytes with withdraving for leading bytes
                currentIndex = 0;
                int framesStartIndex = 0;
                overFrameYet = false;

                byte lastByte = 0;
                foreach (var dataToCheck in dataToParse)
                {
                    // The last SynchLength bytes are never scanned, so a run ending there is found
                    // on a later call once more bytes arrive; a run already started before them is
                    // kept for that call.
                    if (currentIndex >= dataToParse.Count - FrameFactory.SynchLength)
                    {
                        break;
                    }

                    if (FrameFactory.SynchValues.Contains(dataToCheck))
                    {
                        if (framesStartIndex > 0)
                        {
                            // A run must repeat one value: with SynchValues {0xAA, 0x55} the
                            // sequence AA 55 restarts the count at 1 on 55.
                            if (lastByte == dataToCheck)
                                framesStartIndex++;
                            else
                                framesStartIndex = 1;
                        }
                        else
                            framesStartIndex++;
                        lastByte = dataToCheck;
                    }
                    else
                        framesStartIndex = 0;

                    // Example with SynchLength 2 and sync value 0xAA: in [01, AA, AA, 05, 06, 07]
                    // the run completes at index 2.
                    if (framesStartIndex == FrameFactory.SynchLength)
                    {
                        overFrameYet = true;
                        break;
                    }
                    currentIndex++;
                }

                //removing or parsing
                if (!overFrameYet)
                {
                    // Only the bytes before the started run go, and the rest waits for more data.
                    dataToParse.RemoveRange(0, currentIndex - framesStartIndex);
                    break;
                }
                else
                {
                    // This removes the bytes before the run, 2 + 1 - 2 = 1 in the example, leaving
                    // [AA, AA, 05, 06, 07], so the factory always sees the sync bytes first.
                    dataToParse.RemoveRange(0, currentIndex + 1 - FrameFactory.SynchLength);
                    T tmp;
                    int bytesUsed = 0;
                    if (FrameFactory.CreateFrame(dataToParse, out tmp, out bytesUsed))
                    {
                        frames.Add(tmp);
                    }
                    // Zero bytes used means the frame is incomplete, so the buffer is left as is
                    // and the next call retries from the same sync run.
                    if (bytesUsed == 0)
                    {
                        //waiting for more data
                        break;
                    }
                    else
                    {
                        // Bytes used are dropped even when CreateFrame returned false, which
                        // discards a rejected frame and moves on to the next sync run.
                        dataToParse.RemoveRange(0, bytesUsed);
                    }
                }
            }
            parsedFramesNumber = frames.Count;
            return frames;
        }
    }
}
