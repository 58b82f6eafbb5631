using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Networking.Sockets;
using Windows.Networking.Proximity;
using Windows.Storage.Streams;

namespace PelnoBex
{
    /// <summary>
    /// Bluetooth Controller Class that provides functionality to connect to and communicate with
    /// devices providing access to the serial RFCOMM Protocol (i.e. Barcode Readers).  This class 
    /// is fully aware of OPN, OPL, and OPI bar code readers and maintains compatibility with all
    /// Mivanix readers that support the RFCOMM Protocol.
    /// </summary>
    public class BluetoothController
    {
        #region Declarations
        // The collection of paired devices found by the last search for paired barcode readers.
        // The application needs to create a new BluetoothController
        // every time the application is launched.
        private List<PairedDevice> _pairedDevices;

        // Determines whether the library is connected with a device or not.
        private bool _connected;

        // Determines whether or not a command is in the process of being sent.
        private bool _sending;
        #endregion

        #region Events
        /// <summary>
        /// Event handler that provides the library user with the barcode value in String format.
        /// </summary>
        public event EventHandler<BarcodeEventArgs> OnBarcodeReceived;

        /// <summary>
        /// Event handler that provides the library user with the status of
        /// his/her last command (i.e. if it was successful or not), along with
        /// any possible data returned from the reader in String format.
        /// </summary>
        public event EventHandler<CommandStatusEventArgs> OnCommandStatusReceived;

        #endregion

        #region Methods
        /// <summary>
        /// The Constructor of the BluetoothController class.  
        /// The application needs to create a new BluetoothController
        /// every time the user launches the application.
        /// </summary>
        public BluetoothController()
        {
            // This list is reused by every search and cleared each time, so a list returned
            // earlier changes when the search runs again.
            _pairedDevices = new List<PairedDevice>();
            _connected = false;
            _sending = false;
            // The queue must exist before the read loop and write loop start, because both check
            // its Count on every pass.
            _commandQueue = new Queue<string>();
        }

        /// <summary>
        /// Gets a collection of devices that the Bluetooth controller is paired with.
        /// This function should be called first in order to retrieve PairedDevice objects
        /// which can be used as parameters for connecting with a barcode reader.
        /// </summary>
        /// <returns>a collection of PairedDevice objects that the Bluetooth controller is paired with.</returns>
        public async Task<List<PairedDevice>> GetPairedDevices()
        {
            try
            {
                // Setting this key makes FindAllPeersAsync list devices already paired over
                // Bluetooth instead of browsing for app peers.
                PeerFinder.AlternateIdentities["Bluetooth:Paired"] = "";
                var peers = await PeerFinder.FindAllPeersAsync();
                _pairedDevices.Clear();
                foreach (var pi in peers)
                {
                    // A device is kept if its name matches a known reader family or its address
                    // holds the given prefix; all other paired devices are skipped.
                    if (pi.DisplayName.Contains("OPN") || pi.DisplayName.Contains("OPR") || pi.DisplayName.Contains("OPI") || pi.DisplayName.Contains("OPL") || pi.DisplayName.Contains("Scanfob"))
                        _pairedDevices.Add(new PairedDevice(pi));
                    else if (pi.HostName.RawName.Contains("00:12:6A"))
                        _pairedDevices.Add(new PairedDevice(pi));
                }
                // This returns the internal list, not a copy, so the caller sees it cleared and
                // refilled by the next search.
                return _pairedDevices;
            }
            catch (Exception ex)
            {
                // Handle errors
                if (ex.HResult == -2147023729)
                    throw new InvalidOperationException("Bluetooth is off.", ex);
                else
                    throw ex;
            }
        }

        /// <summary>
        /// Connects with a barcode reader.
        /// </summary>
        /// <param name="pdi">The barcode reader to be connected to.</param>
        /// <returns>True if the background task for communicating with the barcode reader has successfully been queued in the threadpool.</returns>
        public bool ConnectToDevice(PairedDevice pdi)
        {
            // Returning true means only that the read loop was queued; the connection is made
            // later, and a connect failure does not reach this caller.
            if (pdi != null && !_connected)
                return ThreadPool.QueueUserWorkItem(ReadThread, pdi);
            else return false;
        }

        /// <summary>
        /// This event handler will send any queued commands and keeps the connection with the scanner alive.
        /// </summary>
        /// <param name="o">not used</param>
        private async void WriteThread(Object o)
        {
            // The frame is escape, command bytes, carriage return, so a command can take at most
            // 254 bytes before it overruns the buffer.
            byte[] buf = new byte[256];
            while (_connected)
            {
                try
                {
                    // Send commands in the queue
                    if (_commandQueue.Count > 0 && !_sending)
                    {
                        // Peek leaves the command at the head of the queue; the read loop dequeues
                        // it when ACK or NAK arrives, and this pairs each reply with its command.
                        string command;
                        lock (_queueLock)
                            command = _commandQueue.Peek();

                        // Build the command string.  First char is the escape key, middle represents the data, and last is the carriage return
                        buf[0] = 27;
                        byte[] bytes = Encoding.UTF8.GetBytes(command);
                        Buffer.BlockCopy(bytes, 0, buf, 1, bytes.Length);
                        buf[bytes.Length + 1] = 13;
                        // This flag keeps one command in flight; the next is not sent until the
                        // reader has answered the current one.
                        _sending = true;

                        // Send the command
                        await _socket.OutputStream.WriteAsync(buf.AsBuffer(0, bytes.Length + 2));
                    }
                    // A 100 ms poll sets how fast queued commands go out, and it also keeps this
                    // loop from spinning while idle.
                    Thread.Sleep(100);
                }
                catch (Exception)
                {
                    // A failed write ends the link as well as this loop.
                    DisconnectFromDevice();
                    break;
                }
            }
        }

        /// <summary>
        /// This event handler maintains the connection with the barcode reader and handles responses from it.
        /// </summary>
        /// <param name="o">PairedDevice used to connect with the barcode reader</param>
        private async void ReadThread(Object o)
        {
            // Each read holds at most 256 bytes; longer replies arrive over several reads and are
            // joined in barcode.
            byte[] data = new byte[256];
            StringBuilder barcode = new StringBuilder();
            // Create socket and connect with the device
            _socket = new StreamSocket();
            PairedDevice pairedDevice = o as PairedDevice;
            // This GUID is the standard Serial Port Profile service, which gives the RFCOMM serial
            // link to the reader.
            try
            {
                await _socket.ConnectAsync(pairedDevice.PeerInfo.HostName, "{00001101-0000-1000-8000-00805F9B34FB}");
                // This is set only after the connect succeeds; SendCommand drops any commands made
                // before this point.
                _connected = true;

                // Activate command mode by default
                await _socket.OutputStream.WriteAsync(new byte[] { 27, (byte)'W', (byte)'C', 13 }.AsBuffer());
                // One byte of the reply to the command-mode request is read and thrown away, so it
                // does not show up as a barcode.
                await _socket.InputStream.ReadAsync(data.AsBuffer(), 1, InputStreamOptions.Partial);
            }
            catch (Exception)
            {
                // A failed connect, or a link lost before command mode is set, leaves the library disconnected.
                DisconnectFromDevice();
                return;
            }

            // The write loop starts only after the link is up and command mode is set, because it
            // runs only while _connected is true.
            ThreadPool.QueueUserWorkItem(WriteThread);
            // Communication with the scanner starts here
            while (_connected)
            {
                try
                {
                    // With Partial the read returns whatever has arrived, so one barcode or reply
                    // can be split over several reads or share a read with other data.
                    IBuffer rd = await _socket.InputStream.ReadAsync(data.AsBuffer(), (uint)data.Length, InputStreamOptions.Partial);
                    // A read of no bytes means the reader closed the link.
                    if (rd.Length == 0)
                        throw new EndOfStreamException();

                    // If a command was sent, the barcode reader answers with ACK or NAK once the command is processed;
                    // anything that came before that should equate to a Status string
                    if (_commandQueue.Count > 0 && _sending)
                    {
                        // ACK (6) or NAK (21) is checked only as the last byte of a read; if
                        // either arrives in the middle of a chunk it is not taken as the end of a
                        // reply.
                        if (data[rd.Length - 1] == 6 || data[rd.Length - 1] == 21)
                        {
                            string status;
                            if (rd.Length > 1)
                                status = barcode.ToString() + Encoding.UTF8.GetString(data, 0, (int)rd.Length - 1);
                            else
                                status = barcode.ToString();
                            string command;
                            lock (_queueLock)
                                command = _commandQueue.Dequeue();
                            if (OnCommandStatusReceived != null)
                            {
                                if (data[rd.Length - 1] == 6)
                                    OnCommandStatusReceived(this, new CommandStatusEventArgs(true, command, status));
                                else
                                    OnCommandStatusReceived(this, new CommandStatusEventArgs(false, command, status));
                            }
                            _sending = false;
                            barcode.Clear();
                        }
                        else
                        {
                            // While a command is pending, all incoming data is treated as part of
                            // its reply, including any barcode scanned during that time.
                            string str = Encoding.UTF8.GetString(data, 0, (int)rd.Length);
                            if (!String.IsNullOrEmpty(str))
                            {
                                // Everything from the first NUL onward is dropped, since bytes
                                // after it are not part of the scanner's data.
                                if (str.IndexOf('\0') > -1)
                                    str = str.Substring(0, str.IndexOf('\0'));
                                barcode.Append(str);
                            }
                        }
                    }
                    else if (rd.Length > 0)
                    {
                        string str = Encoding.UTF8.GetString(data, 0, (int)rd.Length);
                        if (!String.IsNullOrEmpty(str))
                        {
                            if (str.IndexOf('\0') > -1)
                                str = str.Substring(0, str.IndexOf('\0'));
                            barcode.Append(str);

                            // When a carriage return character is seen, all the data up to it should equal a barcode and it
                            // is relayed to the event handler.
                            int end;
                            while ((end = barcode.ToString().IndexOf('\r')) > -1)
                            {
                                if (OnBarcodeReceived != null)
                                    OnBarcodeReceived(this, new BarcodeEventArgs(barcode.ToString(0, end + 1)));
                                barcode.Remove(0, end + 1);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Any read error, including the one caused by disposing the socket when
                    // disconnecting, ends the loop and the link without reporting it.
                    DisconnectFromDevice();
                    break;
                }
            }
        }

        /// <summary>
        /// Uses the background task to send a command to the barcode reader.  The response from the barcode reader
        /// will be provided in an event handler.
        /// </summary>
        /// <param name="command">Command to be sent to the barcode scanner</param>
        public void SendCommand(string command)
        {
            // Commands sent while not connected are dropped silently, with no event raised.
            if (!_connected)
                return;
            // A null command throws here; an empty one is ignored.
            if (command.Equals(String.Empty))
                return;
            lock (_queueLock)
                _commandQueue.Enqueue(command);
        }

        /// <summary>
        /// Disconnect from the scanner.
        /// </summary>
        public void DisconnectFromDevice()
        {
            if (!_connected)
                return;
            _connected = false;
            // A command still awaiting its answer must not hold back the commands of the next connection.
            _sending = false;
            // Disposing the socket makes the pending read and write fail, which stops both loops.
            _socket.Dispose();
            _socket = null;
        }

        /// <summary>
        /// Accessor to determine if the software is connected to a barcode scanner
        /// </summary>
        /// <returns>True if the software is connected to a barcode scanner</returns>
        public bool IsConnected()
        {
            return _connected;
        }
        #endregion

        #region Private Variable Declarations

        /// <summary>
        /// Lock object for access to the _commandQueue
        /// </summary>
        private object _queueLock = new object();

        /// <summary>
        /// Used to store queued commands received from the user to be sent to the scanner.
        /// </summary>
        private Queue<string> _commandQueue;

        /// <summary>
        /// The socket used to communicate with the barcode reader.
        /// </summary>
        private StreamSocket _socket;
        #endregion
    }
}
