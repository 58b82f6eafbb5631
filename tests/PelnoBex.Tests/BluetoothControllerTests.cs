using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Stubs;
using Xunit;

namespace PelnoBex.Tests
{
    // One class, so that no two tests run at once: the stand-in readers are paired with one shared phone.
    public class BluetoothControllerTests
    {
        /// <summary>
        /// Milliseconds that any wait for a connection or an event may take before the test fails.
        /// </summary>
        private const int Timeout = 5000;

        [Fact]
        public async Task GetPairedDevicesListsReadersByNameOrAddress()
        {
            using (new BarcodeReader("OPN2001", "(00:11:22:00:00:01)"))
            using (new BarcodeReader("Scanfob 2006", "(00:11:22:00:00:02)"))
            using (new BarcodeReader("Reader", "(00:12:6A:00:00:03)"))
            using (new BarcodeReader("Headset", "(00:11:22:00:00:04)"))
            {
                var controller = new BluetoothController();
                var devices = await controller.GetPairedDevices();
                // Of the four paired devices only the headset is expected to be left out, and the
                // order of pairing is expected to be kept.
                Assert.Equal(new[] { "OPN2001", "Scanfob 2006", "Reader" }, devices.Select(d => d.DisplayName));

                // The radio setting is static and shared by all tests, so the finally block turns
                // it back on even when an assertion fails.
                Phone.BluetoothOn = false;
                try
                {
                    // The stub's PeerFinder throws a COMException here; the test expects the
                    // controller to report it as an InvalidOperationException with the same
                    // message.
                    var error = await Assert.ThrowsAsync<InvalidOperationException>(() => controller.GetPairedDevices());
                    Assert.Equal("Bluetooth is off.", error.Message);
                }
                finally
                {
                    Phone.BluetoothOn = true;
                }
            }
        }

        [Fact]
        public async Task ConnectToDeviceOpensTheLinkInCommandMode()
        {
            // Without a device the call is expected to return false at once, so no reader needs to
            // be paired.
            Assert.False(new BluetoothController().ConnectToDevice(null));
            using (NewReader())
            {
                var controller = await Connect();
                controller.DisconnectFromDevice();
            }

            // A reader that is off: the connect fails on the pool thread and leaves the controller disconnected.
            var offline = new BluetoothController();
            PairedDevice device;
            // The reader is disposed, and so unpaired, right after the list is read, so the later
            // connect finds no device at that address and the stub's ConnectAsync throws
            // IOException.
            using (NewReader())
                device = (await offline.GetPairedDevices()).Single();
            // ConnectToDevice is still expected to return true, as it only starts the connect; the
            // failure shows only afterwards in IsConnected.
            Assert.True(offline.ConnectToDevice(device));
            Thread.Sleep(500);
            Assert.False(offline.IsConnected());
        }

        [Fact]
        public async Task OnBarcodeReceivedRaisesEachBarcode()
        {
            using (var reader = NewReader())
            {
                var controller = await Connect();
                var barcodes = Barcodes(controller);

                // Scan appends CR, and the event is expected to pass the barcode on with that CR
                // still on it.
                reader.Scan("4006381333931");
                Assert.Equal("4006381333931\r", Take(barcodes));
                reader.Scan("12345");
                Assert.Equal("12345\r", Take(barcodes));
                // Two barcodes in one read are raised one by one.
                reader.Scan("4006381333931\r12345");
                // The link carries "4006381333931\r12345\r" in one write, which is expected to
                // give two events, split after each CR.
                Assert.Equal("4006381333931\r", Take(barcodes));
                Assert.Equal("12345\r", Take(barcodes));
                controller.DisconnectFromDevice();
            }
        }

        [Fact]
        public async Task SendCommandReportsAckWithDataOrNak()
        {
            using (var reader = NewReader())
            {
                // Set before connecting; the reader then answers Z1 with "V1.0" followed by ACK.
                reader.Commands["Z1"] = "V1.0";
                var controller = await Connect();
                var statuses = Statuses(controller);

                controller.SendCommand("Z1");
                var status = Take(statuses);
                Assert.True(status.Status);
                Assert.Equal("Z1", status.Command);
                Assert.Equal("V1.0", status.ReturnedData);

                // QQ is not in the reader's Commands, so it answers NAK, expected as Status false
                // with the command still named.
                controller.SendCommand("QQ");
                status = Take(statuses);
                Assert.False(status.Status);
                Assert.Equal("QQ", status.Command);

                // An empty command is expected to raise no status within 500 ms; the reader would
                // answer an empty frame with NAK, so a status here would mean a frame was sent.
                controller.SendCommand("");
                Assert.False(statuses.TryTake(out status, 500));
                controller.DisconnectFromDevice();
            }
        }

        [Fact]
        public async Task CommandWithoutStatusHandlerStillEnds()
        {
            using (var reader = NewReader())
            {
                var controller = await Connect();
                var barcodes = Barcodes(controller);

                // Connect has removed its own status handler, so the ACK for WC reaches a
                // controller with no status handler at all.
                controller.SendCommand("WC");
                // Time for the write loop (a 100 ms poll) to send the command and for its ACK to be read,
                // so that the ACK and the barcode don't arrive in one read.
                Thread.Sleep(500);
                reader.Scan("12345");
                // The barcode still arriving shows that reading went on after the unhandled ACK.
                Assert.Equal("12345\r", Take(barcodes));
                controller.DisconnectFromDevice();
            }
        }

        [Fact]
        public async Task SendCommandFramesCharactersOfSeveralBytes()
        {
            using (var reader = NewReader())
            {
                // é is one char but two bytes in UTF-8, so "Zé" is 2 chars and 3 bytes; the reader
                // decodes the frame as UTF-8 and finds this command only if all 3 bytes come
                // between ESC and CR.
                reader.Commands["Zé"] = "";
                var controller = await Connect();
                var statuses = Statuses(controller);

                controller.SendCommand("Zé");
                Assert.True(Take(statuses).Status);
                controller.DisconnectFromDevice();
            }
        }

        [Fact]
        public async Task DisconnectFromDeviceClosesTheLink()
        {
            using (NewReader())
            {
                var controller = await Connect();
                var statuses = Statuses(controller);

                controller.DisconnectFromDevice();
                Assert.False(controller.IsConnected());
                // After the disconnect a command is expected to be dropped, so no status comes
                // within 500 ms.
                controller.SendCommand("WC");
                CommandStatusEventArgs status;
                Assert.False(statuses.TryTake(out status, 500));
            }

            // The reader closes the link.
            var reader = NewReader();
            var dropped = await Connect();
            // Dispose unpairs the reader, stops its listener and closes its end of the link, so
            // the controller's link is closed from the far side and it is expected to report
            // disconnected within Timeout.
            reader.Dispose();
            Assert.True(SpinWait.SpinUntil(() => !dropped.IsConnected(), Timeout));
        }

        private static BarcodeReader NewReader()
        {
            // The tests that connect all use this name and address; a reader left undisposed would
            // stay paired and make Single in Connect fail in a later test.
            return new BarcodeReader("OPN2001", "(00:12:6A:00:00:01)");
        }

        // Connects as an app would, then waits for a command's status, so that the reply to the command-mode
        // request has been read before a test scans or disconnects.
        private static async Task<BluetoothController> Connect()
        {
            var controller = new BluetoothController();
            var devices = await controller.GetPairedDevices();
            Assert.True(controller.ConnectToDevice(devices.Single()));
            Assert.True(SpinWait.SpinUntil(controller.IsConnected, Timeout));
            var statuses = new BlockingCollection<CommandStatusEventArgs>();
            EventHandler<CommandStatusEventArgs> handler = (sender, e) => statuses.Add(e);
            controller.OnCommandStatusReceived += handler;
            // WC is in every reader's Commands from its making, with empty data, so this gets ACK
            // unless a test removes it.
            controller.SendCommand("WC");
            Assert.True(Take(statuses).Status);
            // Removed so that status collections a test adds later see only that test's own
            // commands.
            controller.OnCommandStatusReceived -= handler;
            return controller;
        }

        private static BlockingCollection<string> Barcodes(BluetoothController controller)
        {
            var barcodes = new BlockingCollection<string>();
            controller.OnBarcodeReceived += (sender, e) => barcodes.Add(e.Barcode);
            return barcodes;
        }

        private static BlockingCollection<CommandStatusEventArgs> Statuses(BluetoothController controller)
        {
            var statuses = new BlockingCollection<CommandStatusEventArgs>();
            controller.OnCommandStatusReceived += (sender, e) => statuses.Add(e);
            return statuses;
        }

        /// <summary>
        /// Waits up to Timeout for the next event and fails with "no event came" rather than
        /// blocking forever.
        /// </summary>
        private static T Take<T>(BlockingCollection<T> events)
        {
            T item;
            Assert.True(events.TryTake(out item, Timeout), "no event came");
            return item;
        }
    }
}
