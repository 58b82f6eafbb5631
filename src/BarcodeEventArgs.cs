using System;

namespace PelnoBex
{
    /// <summary>
    /// Provides the barcode string (from the scanner) for transmission to the event handler.
    /// </summary>
    public class BarcodeEventArgs : EventArgs
    {
        /// <summary>
        /// The value of the barcode.
        /// </summary>
        public string Barcode { get; private set; }

        /// <summary>
        /// Constructor for the BarcodeEventArgs class.
        /// </summary>
        /// <param name="barcode">Barcode scanned by a barcode reader paired with this library.</param>
        internal BarcodeEventArgs(string barcode)
        {
            // Stored as received, including the trailing carriage return that ended the barcode;
            // no trimming or validation is done here.
            Barcode = barcode;
        }
    }
}
