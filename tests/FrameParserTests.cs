/*
 * The frame parsers fed several frames with garbage between them, however the stream is cut.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace OblaLia.CommunicationClassLibrary.Tests
{
    public class FrameParserTests
    {
        /// <summary>
        /// Stream holds three frames, each AA AA, a length, then the payload; Tail is one more sync
        /// run fed after it, and Expected lists the payloads the tests look for.
        /// </summary>
        static readonly byte[] Stream = { 0xAA, 0xAA, 0x02, 0x01, 0x02, 0xAA, 0xAA, 0x03, 0x04, 0x05, 0x06, 0xAA, 0xAA, 0x01, 0x09 };
        static readonly byte[] Tail = { 0xAA, 0xAA, 0x00 };
        static readonly string[] Expected = { "01-02", "04-05-06", "09" };

        static string Hex(byte[] frame)
        {
            return string.Join("-", frame.Select(b => b.ToString("X2")));
        }

        [Fact]
        public void HelperGivesTheSameFramesHoweverTheStreamIsCut()
        {
            // Every split point is tried, from an empty first part to an empty second part,
            // including cuts inside a sync run and right after a length byte.
            for (int cut = 0; cut <= Stream.Length; cut++)
            {
                // A new helper for each cut, since a helper keeps unparsed bytes between calls and
                // frames may span them.
                var helper = new FrameParserHelper<byte[]>(new TestFrameFactory());
                int count1, count2, count3;
                var frames = helper.GetBytes(Stream.Take(cut).ToArray(), out count1)
                    .Concat(helper.GetBytes(Stream.Skip(cut).ToArray(), out count2))
                    .Concat(helper.GetBytes(Tail, out count3)).ToList();
                Assert.Equal(Expected, frames.Select(Hex));
                // Whatever the split, the out counts of the three calls add up to the three
                // frames.
                Assert.Equal(3, count1 + count2 + count3);
            }
        }

        [Fact]
        public void HelperSkipsGarbageMixedSyncRunsAndRejectedFrames()
        {
            // 55 is a sync value too, but AA 55 is no run; AA AA 00 is used up and not delivered.
            var factory = new MixedSyncFactory();
            var helper = new FrameParserHelper<byte[]>(factory);
            int count;
            // Trace: 13 and 07 are skipped, AA 55 is no run, AA AA 00 is used up, 42 is skipped,
            // 55 55 01 33 gives 33, and the three zeros stay. Count 1 shows a rejected frame is
            // not counted.
            var frames = helper.GetBytes(new byte[] { 0x13, 0xAA, 0x55, 0x07, 0xAA, 0xAA, 0x00, 0x42, 0x55, 0x55, 0x01, 0x33, 0x00, 0x00, 0x00 }, out count);
            Assert.Equal(new[] { "33" }, frames.Select(Hex));
            Assert.Equal(1, count);
        }

        class MixedSyncFactory : TestFrameFactory, IFrameParsingFactory<byte[]>
        {
            /// <summary>
            /// Listing the interface again makes C# map IFrameParsingFactory.SynchValues to this
            /// new property rather than the hidden base one.
            /// </summary>
            public new byte[] SynchValues { get { return new byte[] { 0xAA, 0x55 }; } }
        }

        [Fact]
        public void InstantParserDeliversFramesOnTheCallingThread()
        {
            // Events are checked right after each call, with no waiting, since this parser raises
            // FramesReceived inside GetBytes.
            var parser = new InstantFrameParser<byte[]>(new TestFrameFactory());
            var frames = new List<string>();
            int events = 0;
            parser.FramesReceived += (s, e) => { events++; frames.AddRange(e.Frames.Select(Hex)); };
            // Garbage 00 11 and only the first four bytes of the first frame give no frame yet.
            parser.GetBytes(this, new BytesTransferEventArgs(new byte[] { 0x00, 0x11 }.Concat(Stream.Take(4)).ToArray()));
            Assert.Equal(0, events);
            parser.GetBytes(this, new BytesTransferEventArgs(Stream.Skip(4).Concat(Tail).ToArray()));
            Assert.Equal(Expected, frames);
        }

        [Fact]
        public void FrameParserDeliversFramesFromItsThreadAndCountsThemInFPS()
        {
            using (var parser = new FrameParserWithFPS<byte[]>(new TestFrameFactory(), 100))
            {
                var frames = new ConcurrentQueue<string>();
                var fps = new ConcurrentQueue<int>();
                parser.FramesReceived += (s, e) => { foreach (var f in e.Frames) frames.Enqueue(Hex(f)); };
                parser.PropertyChanged += (s, e) => fps.Enqueue(parser.FPS);
                // The first call ends just after the first frame's five bytes, and FF is garbage
                // between the first and second frames.
                parser.GetBytes(this, new BytesTransferEventArgs(Stream.Take(5).ToArray()));
                parser.GetBytes(this, new BytesTransferEventArgs(new byte[] { 0xFF }.Concat(Stream.Skip(5)).Concat(Tail).ToArray()));
                // Frames arrive from the parser's own thread, hence the polling and the concurrent
                // queues.
                Assert.True(Wait.Until(() => frames.Count == 3));
                Assert.Equal(Expected, frames);
                // Each 100 ms tick scales its frames by ten, so the three frames add up to 30.
                Assert.True(Wait.Until(() => fps.Sum() == 30));
                // Once no more frames come, a later tick is expected to report 0.
                Assert.True(Wait.Until(() => parser.FPS == 0));
            }
        }
    }
}
