/*
 * The three serial channels on a pty pair: bytes both ways, ending, the error paths of opening and
 * sending, and disposal.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using Xunit;

namespace OblaLia.CommunicationClassLibrary.Tests
{
    /// <summary>
    /// A polling channel that keeps the arguments of its last open.
    /// </summary>
    public class RecordingChannel : CommonSerialPortCommunication
    {
        public object[] LastArguments;

        public override bool EstablishCommunication(params object[] arguments)
        {
            LastArguments = arguments;
            return base.EstablishCommunication(arguments);
        }
    }

    public class SerialPortTests
    {
        /// <summary>
        /// Reads the non-public instance field serialPort declared on SerialPortCommunication, so
        /// any of the three channel types can be passed in and its underlying SerialPort inspected.
        /// </summary>
        static SerialPort PortOf(SerialPortCommunication channel)
        {
            return (SerialPort)typeof(SerialPortCommunication).GetField("serialPort", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(channel);
        }

        /// <summary>
        /// Shared by all three channel tests. It checks one byte flow each way and then the end of
        /// the session. It expects the channel to be open already.
        /// </summary>
        static void AssertBytesBothWaysAndEnd(SerialPortCommunication channel, PtyPair pty)
        {
            // A ConcurrentQueue is used because the receive handler can run on another thread
            // while the test thread counts and reads the queue.
            var received = new ConcurrentQueue<byte>();
            byte[] sent = null;
            int previews = 0;
            channel.BytesReceivedDeliverer.BytesTransfered += (s, e) => { foreach (byte b in e.Data) received.Enqueue(b); };
            channel.BytesSentDeliverer.BytesTransfered += (s, e) => sent = e.Data;
            channel.PreviewDisconnected += (s, e) => previews++;
            Assert.True(channel.IsConnected);

            pty.Peer.Write(new byte[] { 1, 2, 3 }, 0, 3);
            // Delivery is asynchronous, so the test polls for up to three seconds before comparing
            // the bytes.
            Assert.True(Wait.Until(() => received.Count == 3));
            Assert.Equal(new byte[] { 1, 2, 3 }, received);

            // Only the first 2 of the 3 bytes must go out, so the peer reads exactly {4, 5} and
            // the sent event must carry just those two.
            Assert.True(channel.Send(new byte[] { 4, 5, 6 }, 2));
            Assert.Equal(new byte[] { 4, 5 }, pty.Read(2));
            Assert.True(Wait.Until(() => sent != null));
            Assert.Equal(new byte[] { 4, 5 }, sent);

            // EndCommunication must raise PreviewDisconnected exactly once and leave IsConnected
            // false.
            Assert.True(channel.EndCommunication());
            Assert.Equal(1, previews);
            Assert.False(channel.IsConnected);
        }

        [Fact]
        public void PollingChannelOpensWithAllSettingsInOrder()
        {
            using (var pty = new PtyPair())
            using (var channel = new RecordingChannel())
            {
                // The arguments are port name, baud rate, parity, data bits and stop bits. The
                // next check reads them back from the SerialPort, so their order and meaning must
                // match.
                Assert.True(channel.EstablishCommunication(pty.LibraryEnd, 19200, Parity.Even, 7, StopBits.Two));
                SerialPort port = PortOf(channel);
                Assert.Equal(new object[] { 19200, Parity.Even, 7, StopBits.Two },
                    new object[] { port.BaudRate, port.Parity, port.DataBits, port.StopBits });
                AssertBytesBothWaysAndEnd(channel, pty);
            }
        }

        [Fact]
        public void EventDrivenChannelCarriesBytes()
        {
            using (var pty = new PtyPair())
            using (var channel = new InstantReceiveSerialPortCommunication(4096))
            {
                // Only the port name and baud rate are passed here.
                Assert.True(channel.EstablishCommunication(pty.LibraryEnd, 115200));
                AssertBytesBothWaysAndEnd(channel, pty);
            }
        }

        [Fact]
        public void QueuedChannelCarriesBytesAndQuickSendsInOrder()
        {
            using (var pty = new PtyPair())
            using (var channel = new CDCUSBCommunication())
            {
                Assert.True(channel.EstablishCommunication(pty.LibraryEnd, 115200));
                AssertBytesBothWaysAndEnd(channel, pty);
                // Reopens the same instance after the helper ended it, to show a queued channel
                // can start a second session.
                Assert.True(channel.EstablishCommunication(pty.LibraryEnd, 115200));
                // The payload is 200 bytes, 0 to 199, sent as twenty 10-byte sends. A single
                // 200-byte read at the peer must match, so the sends must reach the pty in call
                // order.
                byte[] expected = Enumerable.Range(0, 200).Select(i => (byte)i).ToArray();
                for (int i = 0; i < expected.Length; i += 10)
                    Assert.True(channel.Send(expected.Skip(i).Take(10).ToArray(), 10));
                Assert.Equal(expected, pty.Read(expected.Length));
            }
        }

        [Fact]
        public void OpeningAndSendingFailWhereTheyCannotWork()
        {
            using (var pty = new PtyPair())
            using (var channel = new CommonSerialPortCommunication())
            {
                // The suffix names a path that doesn't exist, so opening must return false and
                // leave the channel disconnected.
                Assert.False(channel.EstablishCommunication(pty.LibraryEnd + "-missing", 9600));
                Assert.False(channel.IsConnected);
                Assert.False(channel.Send(new byte[] { 1 }, 1));
                Assert.True(channel.EstablishCommunication(pty.LibraryEnd));
                // A count of 3 is larger than the 2-byte array, and Send must refuse it with
                // false.
                Assert.False(channel.Send(new byte[] { 1, 2 }, 3));
                channel.Dispose();
                // A disposed channel must not reopen. The using block then disposes it a second
                // time, so a repeated Dispose must not throw.
                Assert.False(channel.EstablishCommunication(pty.LibraryEnd));
            }
        }

        [Fact]
        public void DisposingAnOpenQueuedChannelReleasesThePort()
        {
            using (var pty = new PtyPair())
            {
                // There is no using block here, so Dispose runs once and the port can still be
                // inspected afterwards.
                var channel = new CDCUSBCommunication();
                Assert.True(channel.EstablishCommunication(pty.LibraryEnd));
                channel.Dispose();
                // Dispose alone, without EndCommunication, must close the SerialPort.
                Assert.False(PortOf(channel).IsOpen);
            }
        }
    }
}
