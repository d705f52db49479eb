/*
 * The auto-connecters keeping a serial channel on a pty connected: the plain one with its
 * settings, and the USB one finding its port by vendor and product id through the WMI stand-in.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace OblaLia.CommunicationClassLibrary.Tests
{
    /// <summary>
    /// The connecters act on their own interval of 20, so each check that the channel came up or
    /// went down polls with Wait.Until instead of testing once.
    /// </summary>
    public class AutoConnecterTests
    {
        [Fact]
        public void ConnectsAfterStartReconnectsUntilStopAndEndsOnDispose()
        {
            using (var pty = new PtyPair())
            using (var channel = new RecordingChannel())
            {
                // The test expects the arguments after the interval, here the pty path and 19200,
                // to reach EstablishCommunication unchanged, as the LastArguments check below
                // shows.
                var connecter = new AutoConnecter(channel, 20, pty.LibraryEnd, 19200);
                // Waiting here shows that constructing the connecter does not connect the channel;
                // only Start does.
                Thread.Sleep(100);
                Assert.False(channel.IsConnected);
                connecter.Start();
                Assert.True(Wait.Until(() => channel.IsConnected));
                Assert.Equal(new object[] { pty.LibraryEnd, 19200 }, channel.LastArguments);
                // The channel is ended from outside, and the running connecter is expected to open
                // it again without any further call.
                channel.EndCommunication();
                Assert.True(Wait.Until(() => channel.IsConnected));
                // After Stop a dropped channel must stay down, which the sleep of 100 ms, five
                // intervals, gives time to disprove.
                connecter.Stop();
                channel.EndCommunication();
                Thread.Sleep(100);
                Assert.False(channel.IsConnected);
                connecter.Start();
                Assert.True(Wait.Until(() => channel.IsConnected));
                // Dispose is expected to end the connection at once, so IsConnected is checked
                // without waiting.
                connecter.Dispose();
                Assert.False(channel.IsConnected);
            }
        }

        /// <summary>
        /// Lays out a USB device under root, as sysfs shows it, whose tty NAME links to the pty.
        /// </summary>
        static void AddUsbTty(string root, string name, string vid, string pid, string pty)
        {
            // The tty's device link points at the interface folder, one level below the folder
            // with idVendor and idProduct, so the searcher's upward walk finds the ids at its
            // first step.
            string usbDevice = Path.Combine(root, "sys", "devices", "usb1", name + "-usb");
            string usbInterface = Directory.CreateDirectory(Path.Combine(usbDevice, name + ":1.0")).FullName;
            // The ids are written with a trailing newline as sysfs writes them; the searcher trims
            // it before building PNPDeviceID.
            File.WriteAllText(Path.Combine(usbDevice, "idVendor"), vid + "\n");
            File.WriteAllText(Path.Combine(usbDevice, "idProduct"), pid + "\n");
            string tty = Directory.CreateDirectory(Path.Combine(root, "sys", "class", "tty", name)).FullName;
            Directory.CreateSymbolicLink(Path.Combine(tty, "device"), usbInterface);
            Directory.CreateDirectory(Path.Combine(root, "dev"));
            // ROOT/dev/NAME is the DeviceID the searcher reports, and linking it to the pty lets
            // the connecter open a real terminal through it.
            File.CreateSymbolicLink(Path.Combine(root, "dev", name), pty);
        }

        [Fact]
        public void UsbConnecterFindsItsPortByIdsAndEndsWhenTheDeviceGoes()
        {
            string root = Directory.CreateTempSubdirectory("wmi").FullName;
            // The searcher reads WMI_STUB_ROOT at each query, so it must be set before any
            // connecter starts; it is process-wide.
            Environment.SetEnvironmentVariable("WMI_STUB_ROOT", root);
            using (var first = new PtyPair())
            using (var second = new PtyPair())
            using (var firstChannel = new RecordingChannel())
            using (var secondChannel = new RecordingChannel())
            using (var strangerChannel = new RecordingChannel())
            {
                AddUsbTty(root, "ttyACM0", "0483", "5740", first.LibraryEnd);
                AddUsbTty(root, "ttyUSB0", "1a86", "7523", second.LibraryEnd);
                // A plain serial port that is no USB device is not listed at all.
                Directory.CreateDirectory(Path.Combine(root, "sys", "class", "tty", "ttyS0"));
                // The ids are given as text and as numbers; the test expects 0x1A86 to match the
                // sysfs text 1a86, and the third connecter's product 5741 to match no device.
                var connecters = new[]
                {
                    new CDCUSBAutoConnecter("0483", "5740", firstChannel, 20, 115200),
                    new CDCUSBAutoConnecter(0x1A86, 0x7523, secondChannel, 20, 9600, System.IO.Ports.Parity.Odd),
                    new CDCUSBAutoConnecter(0x0483, 0x5741, strangerChannel, 20)
                };
                foreach (var connecter in connecters)
                    connecter.Start();

                Assert.True(Wait.Until(() => firstChannel.IsConnected && secondChannel.IsConnected));
                // The baud rate and, for the second connecter, the parity are expected after the
                // port path in the arguments.
                Assert.Equal(new object[] { Path.Combine(root, "dev", "ttyACM0"), 115200 }, firstChannel.LastArguments);
                Assert.Equal(new object[] { Path.Combine(root, "dev", "ttyUSB0"), 9600, System.IO.Ports.Parity.Odd }, secondChannel.LastArguments);
                // Writing through the channel and reading it at the pty's other end proves the
                // reported path really opened that terminal.
                Assert.True(firstChannel.Send(new byte[] { 2 }, 1));
                Assert.Equal(new byte[] { 2 }, first.Read(1));

                // Removing the tty folder drops ttyACM0 from the next query, and the connecter is
                // expected to end its channel.
                Directory.Delete(Path.Combine(root, "sys", "class", "tty", "ttyACM0"), true);
                Assert.True(Wait.Until(() => !firstChannel.IsConnected));
                // The sleep checks that the connecter does not reopen a port that is no longer
                // listed.
                Thread.Sleep(100);
                Assert.False(firstChannel.IsConnected);
                Assert.True(secondChannel.IsConnected);
                Assert.False(strangerChannel.IsConnected);
                // The connecter whose ids match nothing never called EstablishCommunication at
                // all.
                Assert.Null(strangerChannel.LastArguments);
                foreach (var connecter in connecters)
                    connecter.Dispose();
            }
            Directory.Delete(root, true);
        }
    }
}
