using Windows.Networking.Proximity;

namespace PelnoBex
{
    /// <summary>
    /// This class is used to identify a device that is paired with the BluetoothController.
    /// It provides information about the device that may help with identifying which device
    /// to connect to.
    /// </summary>
    public class PairedDevice
    {
        /// <summary>
        /// The display name of the device paired with the Bluetooth controller.
        /// </summary>
        public string DisplayName
        {
            // This is copied from the peer when the object is built and does not change if the
            // peer's name changes later.
            get;
            private set;
        }

        /// <summary>
        /// Host name of the device paired with the Bluetooth controller.
        /// </summary>
        public string HostName
        {
            // This holds the host name's display form, not its raw name.
            get;
            private set;
        }

        /// <summary>
        /// Service name of the device paired with the Bluetooth controller
        /// </summary>
        public string ServiceName
        {
            // This is copied from the peer's ServiceName when the object is built; connecting does
            // not use it, because ConnectToDevice uses the serial service GUID instead.
            get;
            private set;
        }

        /// <summary>
        /// Peer information about the device paired with the Bluetooth controller.
        /// This member is exposed to the library user so he/she can use additional 
        /// information for connecting to a device.
        /// </summary>
        public PeerInformation PeerInfo
        {
            // ConnectToDevice uses this host name to open the socket, so it must not be null.
            get;
            private set;
        }
        
        /// <summary>
        /// Constructor for the PairedDevice class.
        /// </summary>
        /// <param name="peerInformation">PeerInformation retrieved from the Bluetooth Controller.</param>
        internal PairedDevice(PeerInformation peerInformation)
        {
            // PeerInfo is set first because the three fields below are read from it; a null
            // argument throws here.
            PeerInfo = peerInformation;
            DisplayName = PeerInfo.DisplayName;
            HostName = PeerInfo.HostName.DisplayName;
            ServiceName = PeerInfo.ServiceName;
        }

    }
}
