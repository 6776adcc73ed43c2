using System;
using System.Linq;

namespace Leadtools.Services.Twain
{
    /// <summary>
    /// EventArgs Class to hold the argument data for TwainScanningService.
    /// </summary>
    public class ImageProcessingEventArgs : EventArgs
    {
        /// <summary>
        /// Created only inside this assembly. For Run, FirstPageNumber and LastPageNumber arrive
        /// 1-based and already normalized (first 0 becomes 1, last 0 or -1 becomes the page count).
        /// For Preview both equal the previewed page and IsPreview is true. Handlers may set
        /// IsCanceled.
        /// </summary>
        internal ImageProcessingEventArgs()
        {
        }

        /// <summary>
        /// Gets the session Id.
        /// </summary>
        public string Id { get; internal set; }

        /// <summary>
        /// Gets a value indicating whether to process a preview or the actual pages.
        /// </summary>
        public bool IsPreview { get; internal set; }

        /// <summary>
        /// Gets the start of the image pages range to process.
        /// </summary>
        public int FirstPageNumber { get; internal set; }

        /// <summary>
        /// Image pages range to process.
        /// </summary>
        public int LastPageNumber { get; internal set; }

        /// <summary>
        /// Image Processing command.
        /// </summary>
        public string CommandName { get; internal set; }

        /// <summary>
        /// Command arguments.
        /// </summary>
        public string Arguments { get; internal set; }

        /// <summary>
        /// Preview width.
        /// </summary>
        public int PreviewWidth { get; internal set; }

        /// <summary>
        /// Preview height.
        /// </summary>
        public int PreviewHeight { get; internal set; }

        /// <summary>
        /// Get the data sent from client.
        /// </summary>
        public Object UserData { get; internal set; }


        /// <summary>
        /// Gets/Sets a value indicating whether the command should be canceled.
        /// </summary>
        public Boolean IsCanceled { get; set; }
    }
}
