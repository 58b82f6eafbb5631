// Stand-in for a Bluetooth barcode reader paired with the phone, and for the phone's Bluetooth radio.
// The reader serves the serial port profile over a loopback TCP connection: it answers each frame
// ESC + command + CR with the data it holds for that command and ACK, or with NAK when it doesn't know the
// command, and sends each scanned barcode followed by CR.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Stubs
{
    /// <summary>
    /// The phone's Bluetooth radio, on unless a caller turns it off, and the devices paired with the phone.
    /// </summary>
    public static class Phone
    {
        public static bool BluetoothOn = true;

        internal static readonly List<BarcodeReader> Paired = new List<BarcodeReader>();
    }

    /// <summary>
    /// A barcode reader, paired with the phone from its making until it is disposed.
    /// </summary>
    public sealed class BarcodeReader : IDisposable
    {
        public const string SerialPortService = "{00001101-0000-1000-8000-00805F9B34FB}";

        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private Stream _link;

        public BarcodeReader(string displayName, string address)
        {
            DisplayName = displayName;
            Address = address;
            Commands = new Dictionary<string, string> { { "WC", "" } };
            _listener.Start();
            Serve();
            lock (Phone.Paired)
                Phone.Paired.Add(this);
        }

        public string DisplayName { get; private set; }

        /// <summary>
        /// The Bluetooth address, e.g. "(00:12:6A:00:00:01)".
        /// </summary>
        public string Address { get; private set; }

        /// <summary>
        /// The commands the reader knows, each with the data it answers before ACK.
        /// </summary>
        public Dictionary<string, string> Commands { get; private set; }

        internal int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        /// <summary>
        /// Sends the barcode followed by CR, as when the reader scans it.
        /// </summary>
        public void Scan(string barcode)
        {
            Send(Encoding.UTF8.GetBytes(barcode + "\r"));
        }

        public void Dispose()
        {
            lock (Phone.Paired)
                Phone.Paired.Remove(this);
            _listener.Stop();
            if (_link != null)
                _link.Dispose();
        }

        private async void Serve()
        {
            try
            {
                while (true)
                {
                    using (var client = await _listener.AcceptTcpClientAsync())
                    {
                        _link = client.GetStream();
                        try { await Answer(_link); }
                        catch (IOException) { }
                    }
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        private async Task Answer(Stream link)
        {
            var frame = new List<byte>();
            bool inFrame = false;
            byte[] buf = new byte[256];
            int read;
            while ((read = await link.ReadAsync(buf, 0, buf.Length)) > 0)
            {
                for (int i = 0; i < read; i++)
                {
                    if (buf[i] == 27)
                    {
                        frame.Clear();
                        inFrame = true;
                    }
                    else if (inFrame && buf[i] == 13)
                    {
                        inFrame = false;
                        string command = Encoding.UTF8.GetString(frame.ToArray());
                        string data;
                        if (Commands.TryGetValue(command, out data))
                            Send(Encoding.UTF8.GetBytes(data + "\x06"));
                        else
                            Send(new byte[] { 21 });
                    }
                    else if (inFrame)
                        frame.Add(buf[i]);
                }
            }
        }

        private void Send(byte[] bytes)
        {
            lock (this)
                _link.Write(bytes, 0, bytes.Length);
        }
    }
}
