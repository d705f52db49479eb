/*
 * What the tests share: a frame factory for frames "AA AA len payload", a wait for a condition
 * reached on another thread, the FTDI stand-in's devices, set before any test runs, and a linked
 * pair of ptys made by socat, one end for the library and one for the test's peer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Threading;

namespace OblaLia.CommunicationClassLibrary.Tests
{
    /// <summary>
    /// Frames "AA AA len payload"; a frame with an empty payload is used up but not delivered.
    /// </summary>
    public class TestFrameFactory : IFrameParsingFactory<byte[]>
    {
        public int SynchLength { get { return 2; } }

        public byte[] SynchValues { get { return new byte[] { 0xAA }; } }

        public bool CreateFrame(List<byte> data, out byte[] frame, out int bytesUsed)
        {
            frame = null;
            bytesUsed = 0;
            if (data.Count < 3 || data.Count < 3 + data[2])
                return false;
            frame = data.GetRange(3, data[2]).ToArray();
            bytesUsed = 3 + data[2];
            return frame.Length > 0;
        }
    }

    public static class Wait
    {
        /// <summary>
        /// Polls the condition until it holds or the time runs out, and returns whether it held.
        /// </summary>
        public static bool Until(Func<bool> condition, int milliseconds = 3000)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                if (stopwatch.ElapsedMilliseconds > milliseconds)
                    return false;
                Thread.Sleep(5);
            }
            return true;
        }

        [ModuleInitializer]
        internal static void SetStubDevices()
        {
            Environment.SetEnvironmentVariable("FTD2XX_STUB_DEVICES", "FT000001=COM7;FT000002=COM8;FT000003=COM9");
        }
    }

    /// <summary>
    /// Two linked ptys; what is written at one end is read at the other.
    /// </summary>
    public class PtyPair : IDisposable
    {
        private Process socat;
        private string folder = Directory.CreateTempSubdirectory("pty").FullName;
        public string LibraryEnd { get { return Path.Combine(folder, "library"); } }
        public SerialPort Peer { get; private set; }

        public PtyPair()
        {
            string peerEnd = Path.Combine(folder, "peer");
            socat = Process.Start("socat", "pty,raw,echo=0,link=" + LibraryEnd + " pty,raw,echo=0,link=" + peerEnd);
            if (!Wait.Until(() => File.Exists(LibraryEnd) && File.Exists(peerEnd)))
                throw new InvalidOperationException("socat made no ptys");
            Peer = new SerialPort(peerEnd) { ReadTimeout = 3000 };
            Peer.Open();
        }

        public byte[] Read(int count)
        {
            byte[] data = new byte[count];
            for (int read = 0; read < count; )
                read += Peer.Read(data, read, count - read);
            return data;
        }

        public void Dispose()
        {
            Peer.Dispose();
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete(folder, true);
        }
    }
}
