/*
 * TCPIPCommunication as a one-client server on 127.0.0.1: bytes both ways, reopening after
 * EndCommunication, the next client after one has left, and a worker that ends on Dispose.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

namespace OblaLia.CommunicationClassLibrary.Tests
{
    public class TCPIPCommunicationTests
    {
        /// <summary>
        /// Binds port 0 so the system picks an unused loopback port. The method then stops the
        /// listener and returns the number for the channel to listen on.
        /// </summary>
        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static byte[] ReadExactly(NetworkStream stream, int count)
        {
            byte[] buffer = new byte[count];
            // With a 3-second timeout, a missing byte fails the test with an exception instead of
            // blocking forever. ReadExactly loops until all count bytes are in.
            stream.ReadTimeout = 3000;
            stream.ReadExactly(buffer, 0, count);
            return buffer;
        }

        [Fact]
        public void ServesBytesBothWaysAndAgainAfterReopening()
        {
            int port = FreePort();
            using (var tcp = new TCPIPCommunication())
            {
                // Send before any EstablishCommunication must return false.
                Assert.False(tcp.Send(new byte[] { 1 }, 1));
                // The second round reopens on the same port. This shows that after
                // EndCommunication the instance can listen and serve again.
                for (int round = 0; round < 2; round++)
                {
                    byte[] received = null, sent = null;
                    // The handlers are held in variables so they can be unsubscribed at the end of
                    // the round. Without that, each round would add another pair to the same
                    // deliverers.
                    BytesTransferedEventHandler onReceived = (s, e) => received = e.Data;
                    BytesTransferedEventHandler onSent = (s, e) => sent = e.Data;
                    tcp.BytesReceivedDeliverer.BytesTransfered += onReceived;
                    tcp.BytesSentDeliverer.BytesTransfered += onSent;
                    Assert.True(tcp.EstablishCommunication(IPAddress.Loopback, port));
                    using (var client = new TcpClient())
                    {
                        client.Connect(IPAddress.Loopback, port);
                        var stream = client.GetStream();
                        stream.Write(new byte[] { 7, 8, 9 }, 0, 3);
                        // The receive event comes from the worker thread, so the test polls until
                        // it fires.
                        Assert.True(Wait.Until(() => received != null));
                        Assert.Equal(new byte[] { 7, 8, 9 }, received);
                        // Only the first 2 of the 3 bytes must reach the client and be reported as
                        // sent.
                        Assert.True(tcp.Send(new byte[] { 4, 5, 6 }, 2));
                        Assert.Equal(new byte[] { 4, 5 }, ReadExactly(stream, 2));
                        Assert.True(Wait.Until(() => sent != null));
                        Assert.Equal(new byte[] { 4, 5 }, sent);
                        // The channel must report disconnected even though the client socket is
                        // still open at this point.
                        Assert.True(tcp.EndCommunication());
                        Assert.False(tcp.IsConnected);
                    }
                    tcp.BytesReceivedDeliverer.BytesTransfered -= onReceived;
                    tcp.BytesSentDeliverer.BytesTransfered -= onSent;
                    // The worker leaves the ended client's loop on its next pass.
                    Thread.Sleep(50);
                }
            }
        }

        [Fact]
        public void ServesTheNextClientAfterOneHasLeft()
        {
            int port = FreePort();
            using (var tcp = new TCPIPCommunication())
            {
                byte last = 0;
                // Keeps the last byte of each delivery. Each client writes its own value, so this
                // shows which client was last served.
                tcp.BytesReceivedDeliverer.BytesTransfered += (s, e) => last = e.Data[e.Data.Length - 1];
                Assert.True(tcp.EstablishCommunication(IPAddress.Loopback, port));
                // The first client's connection is disposed before the second connects. Seeing
                // byte 2 arrive proves the single listener went back to accept the next client.
                for (byte b = 1; b <= 2; b++)
                {
                    using (var client = new TcpClient())
                    {
                        client.Connect(IPAddress.Loopback, port);
                        client.GetStream().Write(new[] { b }, 0, 1);
                        Assert.True(Wait.Until(() => last == b));
                    }
                }
            }
        }

        [Fact]
        public void DisposeWithNoClientEndsTheWorker()
        {
            // There is no using block, so the test controls exactly when Dispose runs before
            // checking the worker.
            var tcp = new TCPIPCommunication();
            Assert.True(tcp.EstablishCommunication(IPAddress.Loopback, FreePort()));
            // Gives the worker time to start before Dispose.
            Thread.Sleep(50);
            tcp.Dispose();
            // Reads the non-public mainTask field as the worker Thread.
            var worker = (Thread)typeof(TCPIPCommunication).GetField("mainTask", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tcp);
            // Join returns false if the thread is still running after three seconds. The test
            // therefore fails if Dispose leaves the worker waiting for a client.
            Assert.True(worker.Join(3000));
        }
    }
}
