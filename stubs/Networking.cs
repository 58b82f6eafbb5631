// Stand-in for the Windows runtime's Windows.Networking: host names, PeerFinder's list of the phone's paired
// Bluetooth devices (the stand-in readers of BarcodeReader.cs) and StreamSocket, whose link to a reader is a
// loopback TCP connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Stubs;
using Windows.Storage.Streams;

namespace Windows.Networking
{
    public sealed class HostName
    {
        public HostName(string hostName)
        {
            RawName = hostName;
        }

        public string RawName { get; private set; }

        public string DisplayName
        {
            get { return RawName; }
        }
    }
}

namespace Windows.Networking.Proximity
{
    public sealed class PeerInformation
    {
        internal PeerInformation(string displayName, HostName hostName, string serviceName)
        {
            DisplayName = displayName;
            HostName = hostName;
            ServiceName = serviceName;
        }

        public string DisplayName { get; private set; }

        public HostName HostName { get; private set; }

        public string ServiceName { get; private set; }
    }

    public static class PeerFinder
    {
        private static readonly Dictionary<string, string> _alternateIdentities = new Dictionary<string, string>();

        public static IDictionary<string, string> AlternateIdentities
        {
            get { return _alternateIdentities; }
        }

        public static Task<IReadOnlyList<PeerInformation>> FindAllPeersAsync()
        {
            if (!Phone.BluetoothOn)
                throw new COMException("Bluetooth is off.", unchecked((int)0x8007048F));
            var peers = new List<PeerInformation>();
            // Without the "Bluetooth:Paired" key this stub returns an empty list, while the real
            // PeerFinder then looks for peers running the same app.
            if (_alternateIdentities.ContainsKey("Bluetooth:Paired"))
                lock (Phone.Paired)
                    foreach (var reader in Phone.Paired)
                        peers.Add(new PeerInformation(reader.DisplayName, new HostName(reader.Address), BarcodeReader.SerialPortService));
            return Task.FromResult<IReadOnlyList<PeerInformation>>(peers);
        }
    }
}

namespace Windows.Networking.Sockets
{
    public sealed class StreamSocket : IDisposable
    {
        private readonly TcpClient _client = new TcpClient();

        public SocketStream InputStream { get; private set; }

        public SocketStream OutputStream
        {
            get { return InputStream; }
        }

        public async Task ConnectAsync(HostName remoteHostName, string remoteServiceName)
        {
            BarcodeReader reader;
            lock (Phone.Paired)
                reader = Phone.Paired.Find(r => r.Address == remoteHostName.RawName);
            if (reader == null || remoteServiceName != BarcodeReader.SerialPortService)
                throw new IOException("No paired device " + remoteHostName.RawName + " offers " + remoteServiceName + ".");
            await _client.ConnectAsync(IPAddress.Loopback, reader.Port);
            InputStream = new SocketStream(_client.GetStream());
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }

    /// <summary>
    /// Both streams of a StreamSocket: what is read from and written to the reader.
    /// </summary>
    public sealed class SocketStream
    {
        private readonly NetworkStream _stream;

        internal SocketStream(NetworkStream stream)
        {
            _stream = stream;
        }

        /// <summary>
        /// Options are ignored here: one socket read may return fewer than count bytes, as with
        /// Partial, while the real stream with None waits for all count bytes. Only buffers made by
        /// AsBuffer pass the cast.
        /// </summary>
        public async Task<IBuffer> ReadAsync(IBuffer buffer, uint count, InputStreamOptions options)
        {
            var target = (WindowsRuntimeBuffer)buffer;
            int read = await _stream.ReadAsync(target.Array, target.Offset, (int)Math.Min(count, target.Length));
            return new WindowsRuntimeBuffer(target.Array, target.Offset, read);
        }

        public Task WriteAsync(IBuffer buffer)
        {
            var source = (WindowsRuntimeBuffer)buffer;
            return _stream.WriteAsync(source.Array, source.Offset, (int)source.Length);
        }
    }
}
