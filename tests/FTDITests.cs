/*
 * FTDICommunication, FTDISettingsChanger, the counters and ContinousSender, all over the FTDI
 * stand-in's loopback devices; one collection, since the devices are shared by the process.
 */
using System;
using System.IO;
using System.Linq;
using OblaLia.CommunicationClassLibrary.CommunicationStatistics;
using Xunit;

namespace OblaLia.CommunicationClassLibrary.Tests
{
    /// <summary>
    /// The FTDI device table is static, so tests in one xUnit collection run one after another and
    /// never contend for the same port.
    /// </summary>
    [Collection("FTD2XX stand-in")]
    public class FTDITests
    {
        [Fact]
        public void BytesSentComeBackAsReceived()
        {
            var ftdi = new FTDICommunication();
            try
            {
                byte[] received = null, sent = null;
                // Both handlers are attached before opening so the first transfer in each
                // direction is not missed.
                ftdi.BytesReceivedDeliverer.BytesTransfered += (s, e) => received = e.Data;
                ftdi.BytesSentDeliverer.BytesTransfered += (s, e) => sent = e.Data;
                Assert.True(ftdi.EstablishCommunication("COM8", 115200));
                Assert.True(ftdi.IsConnected);
                // Only the first three of the four bytes are sent, and the sent event carries
                // exactly those three.
                Assert.True(ftdi.Send(new byte[] { 1, 2, 3, 4 }, 3));
                Assert.Equal(new byte[] { 1, 2, 3 }, sent);
                // The echo is read back on another path than the call to Send, so the test polls
                // for it.
                Assert.True(Wait.Until(() => received != null));
                Assert.Equal(new byte[] { 1, 2, 3 }, received);
                // Asking for two bytes from a one-byte array is expected to fail.
                Assert.False(ftdi.Send(new byte[] { 1 }, 2));
            }
            finally
            {
                ftdi.Dispose();
            }
        }

        [Fact]
        public void UnknownOrBusyPortIsNotOpened()
        {
            var first = new FTDICommunication();
            var second = new FTDICommunication();
            try
            {
                Assert.False(first.EstablishCommunication("COM42"));
                Assert.False(first.IsConnected);
                // A refused baud rate fails the call and leaves the device free.
                Assert.False(first.EstablishCommunication("COM8", 0));
                // The second object opening COM8 shows that the first one's failed attempt did not
                // keep the device.
                Assert.True(second.EstablishCommunication("COM8"));
                second.EndCommunication();
                Assert.True(first.EstablishCommunication("COM8"));
                // A device belongs to one FTDI object at a time: while first holds COM8, second is
                // refused until first ends its communication.
                Assert.False(second.EstablishCommunication("COM8"));
                first.EndCommunication();
                Assert.True(second.EstablishCommunication("COM8"));
            }
            finally
            {
                first.Dispose();
                second.Dispose();
            }
        }

        [Fact]
        public void SettingsChangerSetsLatencyOnlyOnTheNamedPorts()
        {
            // Each setting the FTDI class applies is written to standard error, so the log is
            // captured there and restored in finally even if the call throws.
            var error = Console.Error;
            var log = new StringWriter();
            Console.SetError(log);
            try
            {
                new FTDISettingsChanger().ChangeCOMSettings(new[] { "COM7", "com9" });
            }
            finally
            {
                Console.SetError(error);
            }
            // Exactly one line is expected: latency 1 on COM7, serial FT000001. COM9 is a listed
            // device, as the sender test shows, so the lowercase com9 not matching means names are
            // compared with case, and COM8, not named, is left alone.
            Assert.Equal(new[] { "FTD2XX stub: FT000001 (COM7) latency 1" }, log.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void CountersCountDeliveredBytesAndFrames()
        {
            var ftdi = new FTDICommunication();
            var parser = new InstantFrameParser<byte[]>(new TestFrameFactory());
            var bytesCounter = new BytesCounter(100);
            var framesCounter = new FramesCounter<byte[]>(100);
            int bytesPerSecond = 0, framesPerSecond = 0;
            // The per-interval rate falls back at the next tick, so each handler keeps the highest
            // value seen, making the checks below independent of when they run.
            bytesCounter.PropertyChanged += (s, e) => bytesPerSecond = Math.Max(bytesPerSecond, bytesCounter.CountedNumberPerTimeInterval);
            framesCounter.PropertyChanged += (s, e) => framesPerSecond = Math.Max(framesPerSecond, framesCounter.CountedNumberPerTimeInterval);
            ftdi.BytesReceivedDeliverer.BytesTransfered += bytesCounter.GetBytes;
            ftdi.BytesReceivedDeliverer.BytesTransfered += parser.GetBytes;
            parser.FramesReceived += framesCounter.GetFrames;
            try
            {
                Assert.True(ftdi.EstablishCommunication("COM7"));
                byte[] frames = { 0xAA, 0xAA, 0x01, 0x05, 0xAA, 0xAA, 0x02, 0x06, 0x07, 0xAA, 0xAA, 0x00 };
                Assert.True(ftdi.Send(frames, (uint)frames.Length));
                // The last three bytes wait for more; within one 100 ms interval twelve bytes are
                // a rate of 120 bytes a second.
                Assert.True(Wait.Until(() => bytesCounter.CountedNumber == 12 && framesCounter.CountedNumber == 2));
                // Two frames within one 100 ms interval scale to 20 frames a second.
                Assert.True(Wait.Until(() => bytesPerSecond == 120 && framesPerSecond == 20));
                // The first four bytes, AA AA 01 05, let the waiting AA AA 00 become the third
                // frame the test expects.
                Assert.True(ftdi.Send(frames, 4));
                Assert.True(Wait.Until(() => framesCounter.CountedNumber == 3));
                // Clear is expected to reset both the total and the per-interval count.
                bytesCounter.Clear();
                framesCounter.Clear();
                Assert.Equal(0, bytesCounter.CountedNumber);
                Assert.Equal(0, framesCounter.CountedNumberPerTimeInterval);
            }
            finally
            {
                ftdi.Dispose();
            }
        }

        [Fact]
        public void ContinousSenderSendsEachIntervalAndPausesOnNull()
        {
            var ftdi = new FTDICommunication();
            var sender = new ContinousSender(ftdi, 20);
            int received = 0;
            ftdi.BytesReceivedDeliverer.BytesTransfered += (s, e) => received += e.Data.Length;
            try
            {
                Assert.True(ftdi.EstablishCommunication("COM9"));
                // Setting DataToSend alone sends nothing; IsStarted must also be true.
                sender.DataToSend = new byte[] { 1, 2 };
                System.Threading.Thread.Sleep(100);
                Assert.Equal(0, received);
                sender.IsStarted = true;
                // Six or more echoed bytes mean at least three sends of the two bytes.
                Assert.True(Wait.Until(() => received >= 6));
                sender.DataToSend = null;
                // The first sleep lets a send already under way and its echo finish before the
                // baseline is taken, so the next 200 ms must add nothing.
                System.Threading.Thread.Sleep(100);
                int paused = received;
                System.Threading.Thread.Sleep(200);
                Assert.Equal(paused, received);
            }
            finally
            {
                // The sender is disposed before the channel it sends through.
                sender.Dispose();
                ftdi.Dispose();
            }
        }
    }
}
