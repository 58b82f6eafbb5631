using System;

namespace PelnoBex
{
    /// <summary>
    /// Provides the result of a command sent to the barcode reader. If the barcode reader acknowledges
    /// the command (ACK), then the status will be true; if it rejects it (NAK), the status will be false.
    /// </summary>
    public class CommandStatusEventArgs : EventArgs
    {
        /// <summary>
        /// Status of the last command.
        /// </summary>
        public bool Status { get; private set; }

        /// <summary>
        /// The command entered.
        /// </summary>
        public string Command { get; private set; }

        /// <summary>
        /// The results of the command, entered by the scanner.
        /// </summary>
        public string ReturnedData { get; private set; }

        /// <summary>
        /// Constructor for the CommandStatusEventArgs class.
        /// </summary>
        /// <param name="status">
        /// True if the barcode reader acknowledges the command (i.e. it responds with ACK rather than NAK)
        /// </param>
        /// <param name="command">Command that the barcode reader has attempted to execute.</param>
        /// <param name="returnedData">The data or response that the barcode reader returns when asked to process the command.</param>
        internal CommandStatusEventArgs(bool status, string command, string returnedData)
        {
            // Status is true only when the last byte was ACK (6); NAK (21) gives false.
            Status = status;
            // This is the command text as it was queued, without the escape prefix and carriage
            // return added when sending.
            Command = command;
            // This may be empty when the reader answered with a bare ACK or NAK and nothing came
            // before it.
            ReturnedData = returnedData;
        }
    }
}
