using System;
using System.Linq;

namespace Leadtools.Services.Twain
{
    /// <summary>
    /// EventArgs Class to hold the argument data for TwainScanningService.
    /// </summary>
    public class CommandEventArgs : EventArgs
    {
        /// <summary>
        /// Built only by the service and handed to RunCommandCallBack. Arguments is passed through
        /// as the client sent it. The callback's returned Stream goes back to the client unchanged.
        /// </summary>
        internal CommandEventArgs()
        {

        }
        
        /// <summary>
        /// Current session Id.
        /// </summary>
        public string Id { get; internal set; }

        /// <summary>
        /// Get the name of the coommand.
        /// Example: Brightness, Crop, etc
        /// </summary>
        public string CommandName { get; internal set; }

        /// <summary>
        /// Get the data sent from client.
        /// </summary>
        public Object UserData { get; internal set; }

        /// <summary>
        /// Get the arguments of the command.
        /// Arguments are serialized using DataContractJsonSerializer.
        /// This data is specific to the command.
        /// Example: Brightness command argument will have the Brightness, Contrast.
        /// </summary>
        public string Arguments { get; internal set; }
    }
}
