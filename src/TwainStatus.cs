using System;
using System.Runtime.Serialization;

namespace Leadtools.Services.Twain
{
    /// <summary>
    /// Class hold information about the Twain error.
    /// </summary>
    [DataContract]
    public class TwainError
    {
        /// <summary>
        /// GetStatus always overwrites Code with the session's stored code, which is 1 when no
        /// error is pending.
        /// </summary>
        internal TwainError()
        {
            Code = 0;
            Message = String.Empty;
        }

        /// <summary>
        /// Gets the error code.
        /// </summary>
        [DataMember(Name = "code")]
        public Int32 Code { get; internal set; }

        /// <summary>
        /// Gets the error augmented message.
        /// </summary>
        [DataMember(Name = "message")]
        public String Message { get; internal set; }
    }

    /// <summary>
    /// Class hold information about the Twain status.
    /// </summary>
    [DataContract]
    public class TwainStatus
    {
        /// <summary>
        /// Created only by the service. The DataMember names are the JSON keys clients read, so
        /// renaming them changes the wire format. GetStatus always leaves CurrentPage at 0, and
        /// PagesCount counts the saved page files.
        /// </summary>
        internal TwainStatus()
        {
            IsScanning = false;
            PagesCount = 0;
            CurrentPage = 0;
            Error = new TwainError();
            SelectedSource = string.Empty;
        }


        /// <summary>
        /// Gets a value indicating whether the current is active.
        /// </summary>
        [DataMember(Name = "isScanning")]
        public bool IsScanning { get; internal set; }

        /// <summary>
        /// Gets the number of pages.
        /// </summary>
        [DataMember(Name = "pagesCount")]
        public int PagesCount { get; internal set; }

        /// <summary>
        /// Gets the current page number.
        /// </summary>
        [DataMember(Name = "currentPage")]
        public int CurrentPage { get; internal set; }

        /// <summary>
        /// Gets the current error status.
        /// </summary>
        [DataMember(Name = "error")]
        public TwainError Error { get; internal set; }

        /// <summary>
        /// Gets the selected Twain source name.
        /// </summary>
        [DataMember(Name = "selectedSource")]
        public string SelectedSource { get; internal set; }
    }
}
