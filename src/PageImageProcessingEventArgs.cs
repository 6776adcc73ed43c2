using System;

namespace Leadtools.Services.Twain
{
    /// <summary>
    /// EventArgs Class to hold the argument data for TwainScanningService.
    /// </summary>
    public class PageImageProcessingEventArgs : ImageProcessingEventArgs
    {
        /// <summary>
        /// Raised once per page. Setting Skip keeps Run from saving the page back and keeps Preview
        /// from producing an output stream.
        /// </summary>
        internal PageImageProcessingEventArgs()
        {

        }

        /// <summary>
        /// Gets the image to be processed.
        /// </summary>
        public RasterImage Image { get; internal set; }

        /// <summary>
        /// Gets the 1-indexed page number of the image.
        /// </summary>
        public Int32 PageNumber { get; internal set; }

        /// <summary>
        /// Gets/Sets a value indicating whether to skip the actual command processing.
        /// </summary>
        public Boolean Skip { get; set; }
    }
}
