/*
 * Example: a TCP server on 127.0.0.1 that parses frames "AA AA len payload checksum" from its
 * client, prints each payload in hex and sends it back, and prints the received bytes and the
 * frames per second once a second. The port is the first argument (5000 when none); Enter ends it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using OblaLia.CommunicationClassLibrary;
using OblaLia.CommunicationClassLibrary.CommunicationStatistics;

namespace FrameEcho
{
    /// <summary>
    /// Frames "AA AA len payload checksum", where checksum is the sum of the len and payload bytes;
    /// a frame with a wrong checksum is used up but not delivered.
    /// </summary>
    class CheckedFrameFactory : IFrameParsingFactory<byte[]>
    {
        public int SynchLength { get { return 2; } }

        public byte[] SynchValues { get { return new byte[] { 0xAA }; } }

        public bool CreateFrame(List<byte> data, out byte[] frame, out int bytesUsed)
        {
            frame = null;
            bytesUsed = 0;
            if (data.Count < 3 || data.Count < 4 + data[2])
                return false;
            bytesUsed = 4 + data[2];
            byte[] bytes = data.GetRange(0, bytesUsed).ToArray();
            if (CheckSumCounting.CountCheckSum(bytes, 2, bytesUsed - 2) != bytes[bytesUsed - 1])
                return false;
            frame = data.GetRange(3, data[2]).ToArray();
            return true;
        }
    }

    class Program
    {
        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5000;
            var tcp = new TCPIPCommunication();
            var parser = new FrameParserWithFPS<byte[]>(new CheckedFrameFactory());
            var bytesCounter = new BytesCounter();
            tcp.BytesReceivedDeliverer.BytesTransfered += bytesCounter.GetBytes;
            tcp.BytesReceivedDeliverer.BytesTransfered += parser.GetBytes;
            parser.FramesReceived += (sender, e) =>
            {
                foreach (byte[] payload in e.Frames)
                {
                    Console.WriteLine("frame: " + BitConverter.ToString(payload));
                    tcp.Send(payload, (uint)payload.Length);
                }
            };

            tcp.EstablishCommunication(IPAddress.Loopback, port);
            Console.WriteLine("Listening on 127.0.0.1:" + port + "; Enter ends.");
            var report = new Timer(state => Console.WriteLine("received {0} bytes ({1} B/s), {2} frames/s",
                bytesCounter.CountedNumber, bytesCounter.CountedNumberPerTimeInterval, parser.FPS), null, 1000, 1000);

            Console.ReadLine();
            report.Dispose();
            parser.Dispose();
            tcp.Dispose();
        }
    }
}
