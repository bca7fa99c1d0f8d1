using System.Linq;

namespace TransferClientLib
{
    /// <summary>
    /// Provides data for the TransferInProgress event
    /// </summary>
    public class TransferInProgressEventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TransferInProgressEventArgs"/> class.
        /// </summary>
        /// <param name="code">The current code received from the transfer tool server while the transfer is in progress.</param>
        /// <param name="message">The current message received from the transfer tool server while the transfer is in progress.</param>
        /// <param name="current">The current step of the transfer process.</param>
        public TransferInProgressEventArgs(int code, string message, int current)
        {
            this.Code = code;
            this.Message = message;
            // A step of 0 is reported as 1, so Current is never 0. Any other value, including a
            // negative one, is kept unchanged.
            Current = current == 0 ? 1 : current;
        }

        /// <summary>
        /// The current code received from the transfer tool server while the transfer is in progress.
        /// </summary>
        public int Code { get; private set; }
        /// <summary>
        /// The current message received from the transfer tool server while the transfer is in progress.
        /// </summary>
        public string Message { get; private set; }
        /// <summary>
        /// The current step of the transfer process
        /// </summary>
        public int Current { get; private set; }
    }
}
