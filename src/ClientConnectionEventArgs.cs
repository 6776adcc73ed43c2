using System;
using System.Linq;

namespace Leadtools.Services.Twain
{
    /// <summary>
    /// EventArgs Class to hold the argument data for TwainScanningService.
    /// </summary>
    public class ClientConnectionEventArgs : EventArgs
    {
        /// <summary>
        /// Raised by Start after a Twain session object exists, and by Stop after the session's
        /// files are removed.
        /// </summary>
        internal ClientConnectionEventArgs()
        {
        }

        /// <summary>
        /// Gets the session Id.
        /// </summary>
        public string Id { get; internal set; }

        /// <summary>
        /// Get the data sent from client.
        /// </summary>
        public Object UserData { get; internal set; }
    }
}
