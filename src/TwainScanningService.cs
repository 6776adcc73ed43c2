using System;
using System.Collections.Generic;
using System.Linq;

using Leadtools.Codecs;
using Leadtools.Twain;
using System.ServiceModel.Activation;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Windows.Forms;
using Leadtools.Services.Twain.Internal;

namespace Leadtools.Services.Twain
{
    /// <summary>
    /// Main service class.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single, IncludeExceptionDetailInFaults = true)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class TwainScanningService :
        ITwainScanningService,
        ITwainService,
        IImageProcessingService,
        ICommandService,
        IDisposable
    {

        /// <summary>
        /// Gets/Sets method used to execute a command.
        /// </summary>
        public CommandCallBack RunCommandCallBack { get; set; }

        /// <summary>
        /// Delegate method for TwainScanningService.
        /// </summary>
        /// <param name="args">Event arguments.</param>
        /// <returns></returns>
        public delegate Stream CommandCallBack(CommandEventArgs args);

        /// <summary>
        /// Event raised when a client starts a session.
        /// </summary>
        public event EventHandler<ClientConnectionEventArgs> ClientStarted;
        /// <summary>
        /// Event raised when a client stops a session.
        /// </summary>
        public event EventHandler<ClientConnectionEventArgs> ClientStopped;
        /// <summary>
        /// Event raised when a client begins an image processing command.
        /// </summary>
        public event EventHandler<ImageProcessingEventArgs> BeginImageProcessing;
        /// <summary>
        /// Event raised to process each image.
        /// </summary>
        public event EventHandler<PageImageProcessingEventArgs> ImageProcessing;
        /// <summary>
        /// Event raised after all images are processed.
        /// </summary>
        public event EventHandler<ImageProcessingEventArgs> EndImageProcessing;


        #region Sessions Members
        /// <summary>
        /// Holds the location and list of the acquired images of a session.
        /// </summary>
        private class SaveData
        {
            /// <summary>
            /// Dir stays empty until Start sets it. Ext names acquired files, and Format is the
            /// format Run uses when it saves processed pages back.
            /// </summary>
            public SaveData()
            {
                Dir = string.Empty;
                Ext = ".png";
                Format = RasterImageFormat.Png;
                FilesList = new List<string>();
            }

            public string Dir { get; set; }
            public string Ext { get; set; }
            public RasterImageFormat Format { get; set; }
            /// <summary>
            /// Holds full paths, because Session_AcquirePage builds them from Dir.
            /// Path.Combine(Dir, entry) therefore yields the entry itself. Index i holds page i +
            /// 1.
            /// </summary>
            public List<string> FilesList { get; set; }
        }

        /// <summary>
        /// Holds the state of a client session.
        /// </summary>
        private class SessionData
        {
            private string _id;
            public SaveData SaveData;

            public string Id
            {
                get { return _id; }
            }

            /// <summary>
            /// Closed starts true so StartTwainSession will create the Twain session. LastErrorCode
            /// 1 is the value GetStatus and Close reset to, so it means no pending error.
            /// </summary>
            public SessionData(string id, string manufacturer, string productFamily, string version, string application)
            {
                _id = id;
                Version = string.Empty;
                Manufacturer = string.Empty;
                ProductFamily = string.Empty;
                Application = "Service";

                if (!string.IsNullOrEmpty(version))
                    Version = version;
                if (!string.IsNullOrEmpty(manufacturer))
                    Manufacturer = manufacturer;
                if (!string.IsNullOrEmpty(productFamily))
                    ProductFamily = productFamily;
                if (!string.IsNullOrEmpty(application))
                    Application = application;

                this.SaveData = new SaveData();
                IsScanning = false;
                Abort = false;
                Closed = true;
                LastErrorCode = 1;
                LastErrorMessage = string.Empty;
                SourceName = string.Empty;
                UserInterfaceFlags = TwainUserInterfaceFlags.None;
                AcquireUserData = null;
                Session = null;
                // Each session gets its own hidden topmost form, whose handle is passed to
                // TwainSession.Startup.
                Owner = new Form();
                Owner.Visible = false;
                Owner.TopMost = true;
            }

            public bool IsScanning { get; set; }
            public bool Abort { get; set; }
            public bool Closed { get; set; }
            public int LastErrorCode { get; set; }
            public string LastErrorMessage { get; set; }
            public string SourceName { get; set; }
            public string Version { get; set; }
            public string Manufacturer { get; set; }
            public string ProductFamily { get; set; }
            public string Application { get; set; }
            public TwainUserInterfaceFlags UserInterfaceFlags { get; set; }
            public object AcquireUserData { get; set; }
            public TwainSession Session { get; set; }
            public Form Owner { get; private set; }
        }

        /// <summary>
        /// Find an active session.
        /// This function return null if the session id is not found.
        /// </summary>
        /// <param name="id">The session id.</param>
        /// <returns>Returns session data.</returns>
        SessionData GetSessionData(string id)
        {
            // Returns null for an unknown id. A null id throws ArgumentNullException from the
            // dictionary.
            if (_sessionsData.ContainsKey(id))
                return _sessionsData[id];
            return null;
        }

        /// <summary>
        /// Keyed by session id. Init adds entries, and Stop and Dispose leave them in place, so an
        /// id stays usable after Stop.
        /// </summary>
        private Dictionary<string, SessionData> _sessionsData = new Dictionary<string, SessionData>();
        #endregion

        /// <summary>
        /// Used only for TwainSession.IsAvailable checks. The Twain session itself starts with the
        /// session's hidden form handle.
        /// </summary>
        IntPtr _owner = IntPtr.Zero;

        /// <summary>
        /// Initialize service using an owner window.
        /// </summary>
        /// <param name="owner">The Hande of the owner window.</param>
        public TwainScanningService(IntPtr owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// Starts the Twain session of the specified session data if it is closed.
        /// </summary>
        private static void StartTwainSession(SessionData data, IntPtr owner, TwainStartupFlags flag)
        {
            // A second Start on an open session keeps the existing Twain session.
            if (!data.Closed)
                return;

            // When Twain is unavailable nothing is created and no error code is recorded.
            if (TwainSession.IsAvailable(owner))
            {
                try
                {
                    data.Session = new TwainSession();
                    data.Session.Startup(data.Owner.Handle, data.Manufacturer, data.ProductFamily, data.Version, data.Application, flag);
                    // Closed is cleared only after Startup succeeds, so Close calls Shutdown only
                    // on a started session.
                    data.Closed = false;
                }
                catch (TwainException ex)
                {
                    // A session whose Startup failed is dropped, so Start and the other methods
                    // see no Twain session.
                    data.Session = null;
                    data.LastErrorCode = (int)ex.Code;
                    data.LastErrorMessage = ex.Message;
                }
            }
        }

        /// <summary>
        /// Creates the codecs object used to load and save images.
        /// </summary>
        /// <param name="id">Session id.</param>
        /// <param name="userData">User data.</param>
        /// <returns>A new RasterCodecs.</returns>
        protected virtual RasterCodecs CreateRasterCodecs(string id, object userData)
        {
            // Called for each load or save, and once per Run or Preview call. Overrides can choose
            // options per session or per user data.
            return new RasterCodecs();
        }

        private RasterImage LoadImage(string id, string fileName, object userData)
        {
            using (RasterCodecs codecs = CreateRasterCodecs(id, userData))
            {
                // The returned image outlives the disposed codecs. The caller owns it and must
                // dispose it.
                return codecs.Load(fileName);
            }
        }

        private void SaveImage(string id, RasterImage image, string fileName, RasterImageFormat format, int bpp, object userData)
        {
            using (RasterCodecs codecs = CreateRasterCodecs(id, userData))
            {
                codecs.Save(image, fileName, format, bpp);
            }
        }

        /// <summary>
        /// Needs a current WCF web operation, because it sets the response Content-Type and
        /// Content-Length. The caller must rewind the stream before returning it.
        /// </summary>
        private void SaveImage(string id, RasterImage image, Stream stream, RasterImageFormat format, int bpp, object userData)
        {
            using (RasterCodecs codecs = CreateRasterCodecs(id, userData))
            {
                string mimeType = RasterCodecs.GetMimeType(format);
                codecs.Save(image, stream, format, bpp);
                WebOperationContext.Current.OutgoingResponse.ContentType = mimeType;
                WebOperationContext.Current.OutgoingResponse.ContentLength = stream.Length;
            }
        }


        /// <summary>
        /// Gets the image associted with the specified id and page number.
        /// </summary>
        /// <param name="id">The id of session.</param>
        /// <param name="pageNumber">Page number indexed at 1.</param>
        /// <returns>Image</returns>
        public RasterImage GetImage(string id, int pageNumber)
        {
            if (string.IsNullOrEmpty(id))
                throw new ArgumentNullException("id");

            SessionData data = GetSessionData(id);
            if (data == null)
                throw new ArgumentException("Must be a valid Id", "id");

            // Page 0 is treated as the first page. The returned image belongs to the caller.
            if (pageNumber == 0)
                pageNumber = 1;

            if (pageNumber < 1 || pageNumber > data.SaveData.FilesList.Count)
                throw new ArgumentException("Invalid page number");


            string fileName = System.IO.Path.Combine(data.SaveData.Dir, data.SaveData.FilesList[pageNumber - 1]);
            return LoadImage(id, fileName, null);
        }

        /// <summary>
        /// Sets the image associted with the specified id and page number.
        /// </summary>
        /// <param name="id">The id of session.</param>
        /// <param name="image">The new image.</param>
        /// <param name="pageNumber">Page number indexed at 1.</param>
        public void SetImage(string id, RasterImage image, int pageNumber)
        {
            if (string.IsNullOrEmpty(id))
                throw new ArgumentNullException("id");

            SessionData session = GetSessionData(id);
            if (session == null)
                throw new ArgumentException("Must be a valid Id", "id");

            if (pageNumber == 0)
                pageNumber = 1;

            if (pageNumber < 1 || pageNumber > session.SaveData.FilesList.Count)
                throw new ArgumentException("Invalid page number");


            string fileName = System.IO.Path.Combine(session.SaveData.Dir, session.SaveData.FilesList[pageNumber - 1]);

            // Delete the file if the file exists
            if (System.IO.File.Exists(fileName))
                System.IO.File.Delete(fileName);

            // Always written as PNG, whatever SaveData.Format holds.
            SaveImage(session.Id, image, fileName, RasterImageFormat.Png, 0, null);
        }

        /// <summary>
        /// Generate a new id for a new Twain connection.
        /// This function can be overridden in case the id needs to be generated differently.
        /// If overridden, make sure the Id is passed to all functions, since its used as an Id for a session.
        /// </summary>
        /// <returns>The new generated Id.</returns>
        protected virtual string GenerateId(object userData)
        {
            // 32 hex digits with no dashes. The id becomes a directory name under UserAppDataPath,
            // so overrides must return a unique string that is valid as a path segment.
            return Guid.NewGuid().ToString().Replace("-", "");
        }
        
        /// <summary>
        /// Initialize a new session.
        /// </summary>
        /// <param name="userData">User defined data.</param>
        /// <returns>Returns the Id of the created session.</returns>
        public virtual string Init(string manufacturer, string productFamily, string version, string application, object userData)
        {
            SessionData data = new SessionData(GenerateId(userData), manufacturer, productFamily, version, application);
            // Dictionary.Add throws ArgumentException on a duplicate id. Init does not start
            // Twain; Start must follow.
            _sessionsData.Add(data.Id, data);
            return data.Id;
        }

        /// <summary>
        /// Gets the current status of the Twain operation.
        /// </summary>
        /// <param name="id">Session id.</param>
        /// <param name="userData">User defined data.</param>
        /// <returns>Returns the current session status.</returns>
        public virtual TwainStatus GetStatus(string id, object userData)
        {
            // Reading the status clears the stored error, so each error is reported once.
            // CurrentPage is always 0.
            SessionData data = GetSessionData(id);
            TwainStatus status = new TwainStatus();
            status.IsScanning = data.IsScanning;
            status.Error.Code = data.LastErrorCode;
            status.Error.Message = data.LastErrorMessage;
            status.PagesCount = data.SaveData.FilesList.Count;
            status.CurrentPage = 0;
            status.SelectedSource = data.SourceName;

            data.LastErrorCode = 1;
            data.LastErrorMessage = string.Empty;

            return status;
        }

        /// <summary>
        /// Returns true if Twain libraries are available.
        /// </summary>
        /// <param name="id">Session id.</param>
        /// <param name="userData">User defined data.</param>
        /// <returns>Returns true if Twain is available.</returns>
        public virtual bool IsAvailable(string id, object userData)
        {
            // Ignores the session id and checks against the service owner handle.
            return TwainSession.IsAvailable(_owner);
        }

        /// <summary>
        /// Returns information about the installed Twain sources.
        /// </summary>
        /// <param name="id">Session id.</param>
        /// <param name="userData">User defined data.</param>
        /// <returns>Array of TwainSourceInformation.</returns>
        public virtual TwainSourceInformation[] QuerySourceInformation(string id, object userData)
        {
            SessionData data = GetSessionData(id);
            // Returns null while scanning, when no Twain session exists, or on TwainException.
            // Only the last case records an error.
            if (!data.IsScanning)
            {
                TwainSession session = data.Session;
                if (session != null)
                {
                    try
                    {
                        return session.QuerySourceInformation();
                    }
                    catch (TwainException ex)
                    {
                        data.LastErrorCode = (int)ex.Code;
                        data.LastErrorMessage = ex.Message;
                        return null;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Select the specified Twain source.
        /// </summary>
        /// <param name="id">Session id.</param>
        /// <param name="sourceName">The source to be selected.</param>
        /// <param name="userData">User defined data.</param>
        public virtual void SelectSource(string id, string sourceName, object userData)
        {
            SessionData data = GetSessionData(id);
            if (!data.IsScanning)
            {
                TwainSession session = data.Session;
                if (session != null)
                {
                    try
                    {
                        // Null and empty names both pass null to SelectSource.
                        if (sourceName != null && sourceName != string.Empty)
                            session.SelectSource(sourceName);
                        else
                            session.SelectSource((string)null);

                        // Read back from the session so SourceName reflects the source actually
                        // selected.
                        data.SourceName = session.SelectedSourceName();
                    }
                    catch (TwainException ex)
                    {
                        data.LastErrorCode = (int)ex.Code;
                        data.LastErrorMessage = ex.Message;
                    }
                }
            }
        }

        /// <summary>
        /// Starts acquiring images.
        /// </summary>
        /// <param name="id">Session id.</param>
        /// <param name="flags">Terminal interface options.</param>
        /// <param name="userData">User data.</param>
        public virtual void Acquire(string id, TwainUserInterfaceFlags flags, object userData)
        {
            SessionData data = GetSessionData(id);
            if (!data.IsScanning)
            {
                // IsScanning is set before acquiring, so a second Acquire during a scan does
                // nothing. The scan runs on the calling thread, and Acquire returns when it ends.
                data.IsScanning = true;
                data.UserInterfaceFlags = flags;
                data.AcquireUserData = userData;
                AcquirePage(data);
            }
        }

        /// <summary>
        /// Acquires the pages for the specified session.
        /// </summary>
        /// <param name="data">The session data.</param>
        private void AcquirePage(Object data)
        {
            // data must be a SessionData.
            var sessionData = data as SessionData;
            TwainSession session = null;
            try
            {
                var flags = sessionData.UserInterfaceFlags;
                session = sessionData.Session;
                if (session != null)
                {
                    // The lambda carries the session into the per-page handler. It is kept in ev
                    // so the same delegate can be unsubscribed.
                    var ev = new EventHandler<TwainAcquirePageEventArgs>((sender, e) =>
                    {
                        Session_AcquirePage(sender, e, sessionData);
                    });
                    try
                    {
                        session.AcquirePage += ev;
                        session.Acquire(flags);

                    }
                    finally
                    {
                        // Runs even when Acquire throws, so the session never stays marked as
                        // scanning and a leftover Abort cannot cancel the next scan.
                        sessionData.IsScanning = false;
                        sessionData.Abort = false;
                        session.AcquirePage -= ev;
                    }
                }
                else
                    sessionData.IsScanning = false;

            }
            catch (TwainException ex)
            {
                // Twain failures are stored for GetStatus instead of being thrown. Other
                // exceptions propagate.
                sessionData.LastErrorCode = (int)ex.Code;
                sessionData.LastErrorMessage = ex.Message;
            }
        }

        private void Session_AcquirePage(object sender, TwainAcquirePageEventArgs e, SessionData data)
        {
            // An abort cancels through the event and is consumed here, so it applies once.
            if (data.Abort)
            {
                data.Abort = false;
                e.Cancel = true;
                return;
            }

            SaveData saveData = data.SaveData;
            if (!System.IO.Directory.Exists(saveData.Dir))
                System.IO.Directory.CreateDirectory(saveData.Dir);

            // With two pages already listed, this gives Dir\3.png. After a delete the later pages
            // keep their names, so the number goes up past any name that a listed page uses.
            int number = saveData.FilesList.Count + 1;
            string fileName = Path.Combine(saveData.Dir, number.ToString()) + saveData.Ext;
            while (saveData.FilesList.Contains(fileName))
                fileName = Path.Combine(saveData.Dir, (++number).ToString()) + saveData.Ext;

            if (!data.Abort)
            {
                SaveImage(data.Id, e.Image, fileName, RasterImageFormat.Png, 0, null);
                // Added only after the save returns, so every list entry names a written file.
                saveData.FilesList.Add(fileName);
            }
            // The service owns each acquired page image and releases it once the file is saved.
            e.Image.Dispose();
        }

        /// <summary>
        /// Aborts image acquisition operation.
        /// </summary>
        /// <param name="id">Session id.</param>
        /// <param name="userData">User data.</param>
        public virtual void AbortAcquire(string id, object userData)
        {
            SessionData data = GetSessionData(id);
            // Only sets a flag. It takes effect at the next page event.
            data.Abort = true;
        }

        /// <summary>
        /// Set a capability valie for the selected Twain source.
        /// </summary>
        /// <param name="id">Session id.</param>
        /// <param name="type">Capable type.</param>
        /// <param name="itemType">Item type.</param>
        /// <param name="value">Value to be set.</param>
        /// <param name="userData">User Data.</param>
        public virtual void SetCapabilityValue(string id, TwainCapabilityType type, TwainItemType itemType, string value, object userData)
        {
            SessionData session = GetSessionData(id);
            // Without a Twain session the call returns silently and records no error.
            if (session.Session == null)
                return;

            try
            {
                var cap = new TwainCapability();
                cap.Information.ContainerType = TwainContainerType.OneValue;
                cap.Information.Type = type;
                cap.OneValueCapability.ItemType = itemType;
                // Conversion failures that are not TwainException propagate to the caller.
                cap.OneValueCapability.Value = Utils.ConvertStringToCapabilityItemType(value, itemType);

                session.Session.SetCapability(cap, TwainSetCapabilityMode.Set);
            }
            catch (TwainException ex)
            {
                session.LastErrorCode = (int)ex.Code;
                session.LastErrorMessage = ex.Message;
            }
        }

        /// <summary>
        /// Gets a capability value from the selected Twain source.
        /// </summary>
        /// <param name="id">Session id.</param>
        /// <param name="capability">The capability value to get.</param>
        /// <param name="mode">Get mode.</param>
        /// <param name="userData">User data.</param>
        public virtual Stream GetCapability(string id, TwainCapabilityType capability, TwainGetCapabilityMode mode, object userData)
        {
            SessionData data = GetSessionData(id);
            TwainSession session = null;
            try
            {
                session = data.Session;
                if (session != null)
                {

                    // Wrapped in InternalTwainCapability so DataContractJsonSerializer can write
                    // it.
                    InternalTwainCapability caps = new InternalTwainCapability(session.GetCapability(capability, mode));

                    MemoryStream stream = new MemoryStream();
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(InternalTwainCapability));
                    serializer.WriteObject(stream, caps);
                    // Rewound so the reader starts at the beginning of the JSON.
                    stream.Seek(0, SeekOrigin.Begin);
                    return stream;
                }
                return null;
            }
            catch (TwainException ex)
            {
                data.LastErrorCode = (int)ex.Code;
                data.LastErrorMessage = ex.Message;
            }
            return null;
        }

        /// <summary>
        /// Gets the image after acquistion operation.
        /// </summary>
        /// <param name="id">Session id.</param>
        /// <param name="pageNumber">Page number to retrive. Set to 1 for the first page.</param>
        /// <param name="format">Format of returned image.</param>
        /// <param name="bpp">Bits per pixel for image.</param>
        /// <param name="userData">User data.</param>
        public virtual Stream GetPage(string id, int pageNumber, RasterImageFormat format, int bpp, int width, int height, object userData)
        {
            SessionData session = GetSessionData(id);

            // Page 0 passes this check and is mapped to 1 below. Failures return null with code
            // -13 for GetStatus instead of throwing.
            if (pageNumber < 0 || pageNumber > session.SaveData.FilesList.Count)
            {
                session.LastErrorCode = -13;
                session.LastErrorMessage = "'pageNumber' must be a value between 1 and total pages number";
                return null;
            }

            if (pageNumber == 0)
                pageNumber = 1;

            if (width < 0 || height < 0)
            {
                session.LastErrorCode = -13;
                session.LastErrorMessage = "'width' and 'height' must be value greater than or equal to 0";
                return null;
            }

            string fileName = Path.Combine(session.SaveData.Dir, session.SaveData.FilesList[pageNumber - 1]);

            using (RasterImage image = LoadImage(id, fileName, userData))
            {
                Utils.ResizeImage(image, width, height);

                // Unknown means PNG.
                if (format == RasterImageFormat.Unknown)
                    format = RasterImageFormat.Png;

                // Not disposed here; ownership passes to the caller.
                MemoryStream msResult = new MemoryStream();
                SaveImage(id, image, msResult, format, bpp, userData);
                msResult.Position = 0;

                return msResult;
            }
        }

        /// <summary>
        /// Deletes image after acquistion operation.
        /// </summary>
        /// <param name="id">Session id.</param>
        /// <param name="pageNumber">Page number to delete. Set to 1 for the first page.</param>
        /// <param name="userData">User data.</param>
        public virtual void DeletePage(string id, int pageNumber, object userData)
        {
            SessionData session = GetSessionData(id);

            try
            {
                SaveData data = session.SaveData;
                DirectoryInfo directory = new DirectoryInfo(data.Dir);

                // Compares FullName against the stored full path. A missing file (First throws) or
                // an out-of-range page (ArgumentOutOfRangeException) is caught below. Later pages
                // move down one number, for example page 3 becomes page 2, but their files keep
                // their names.
                directory.GetFiles().First(_ => _.FullName == data.FilesList[pageNumber - 1]).Delete();
                // Removed from the list only after the file delete succeeds.
                data.FilesList.RemoveAt(pageNumber - 1);
            }
            catch (Exception ex)
            {
                // Every failure is reported as -13 through GetStatus.
                session.LastErrorCode = -13;
                session.LastErrorMessage = ex.Message;
            }
        }

        /// <summary>
        /// Closes the Twain session.
        /// </summary>
        /// <param name="data">Session data.</param>
        private void Close(SessionData data)
        {
            SaveData saveData = data.SaveData;

            // A scan in progress is only flagged to stop at its next page.
            if (data.IsScanning)
                data.Abort = true;

            data.LastErrorCode = 1;
            data.LastErrorMessage = string.Empty;
            data.SourceName = string.Empty;

            saveData.FilesList.Clear();

            // Removes the session directory and all its contents. Session_AcquirePage recreates it
            // when a later scan saves a page.
            if (!string.IsNullOrEmpty(saveData.Dir))
                if (System.IO.Directory.Exists(saveData.Dir))
                {
                    DirectoryInfo directoryInfo = new DirectoryInfo(saveData.Dir);
                    foreach (FileInfo file in directoryInfo.GetFiles())
                        file.Delete();

                    foreach (DirectoryInfo subDirectory in directoryInfo.GetDirectories())
                        subDirectory.Delete(true);

                    System.IO.Directory.Delete(saveData.Dir, true);
                }

            if (!data.Closed)
            {
                // Closed is set before Shutdown, and Session is nulled after it, so the other
                // methods then see no Twain session.
                data.Closed = true;
                data.Session.Shutdown();
                data.Session = null;
            }
        }

        /// <summary>
        /// Stops the current Twain operation. Any running Twain source will be closed. All temporary acquired images will be deleted.
        /// </summary>
        /// <param name="id">Session id.</param>
        /// <param name="userData">User data.</param>
        public virtual void Stop(string id, object userData)
        {
            SessionData data = GetSessionData(id);

            // Files are already gone when ClientStopped handlers run.
            Close(data);

            if (ClientStopped != null)
            {
                var args = new ClientConnectionEventArgs
                {
                    Id = id,
                    UserData = userData
                };
                ClientStopped(this, args);
            }
        }

        /// <summary>
        /// Starts a new Twain session.
        /// </summary>
        /// <param name="id">The session id.</param>
        /// <param name="userData">User defined data.</param>
        public virtual void Start(string id, object userData)
        {
            SessionData data = GetSessionData(id);

            // One directory per session, named by its id. It is created only when the first page
            // is saved.
            data.SaveData.Dir = System.IO.Path.Combine(Application.UserAppDataPath, data.Id);

            StartTwainSession(data, _owner, TwainStartupFlags.None);
            // ClientStarted is raised only when a Twain session object exists.
            if (data.Session != null)
            {
                data.SourceName = data.Session.SelectedSourceName();

                if (ClientStarted != null)
                {
                    var args = new ClientConnectionEventArgs
                    {
                        Id = id,
                        UserData = userData
                    };
                    ClientStarted(this, args);
                }
            }
        }

        /// <summary>
        /// Sets the version of the Twain DSM to run.
        /// </summary>
        /// <param name="version">The version to set.</param>
        /// <param name="userData">User defined data.</param>
        /// <returns>"Success" on success, otherwise an error message.</returns>
        public virtual string SetVersion(TwainVersion version, object userData)
        {
            try
            {
                // A static call, not tied to any session.
                TwainSession.SetVersion(version);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }

            // Clients receive this literal on success and the exception message otherwise.
            return "Success";
        }


        #region IDisposable
        /// <summary>
        /// Releases the resoures of the TwainScanningService.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Finalilzes an instance of the TwainScanningService.
        /// </summary>
        ~TwainScanningService()
        {
            // Passing false means the finalizer never closes sessions. Only an explicit Dispose
            // removes temporary directories and shuts Twain down.
            Dispose(false);
        }

        /// <summary>
        /// Releases the resoures of the TwainScanningService.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                foreach (string key in _sessionsData.Keys)
                {
                    // Close changes session contents but not the dictionary, so enumerating Keys
                    // here is allowed.
                    Close(_sessionsData[key]);
                }
        }
        #endregion

        /// <summary>
        /// Perform the command for all the images in the range.
        /// </summary>
        /// <param name="id">Session Id.</param>
        /// <param name="firstPageNumber">First Page.</param>
        /// <param name="lastPageNumber">Last Page.</param>
        /// <param name="commandName">The name of the command to execute.This version does not check the command name.</param>
        /// <param name="arguments">JSON serialized arguments of the command.</param>
        /// <param name="userData">User data.</param>
        public virtual void Run(string id, int firstPageNumber, int lastPageNumber, string commandName, string arguments, Object userData)
        {
            SessionData data = GetSessionData(id);

            Int32 imageCount = data.SaveData.FilesList.Count;

            // With 5 pages, (0, -1) processes 1 to 5 and (2, 1) throws. With no pages, the last
            // page becomes 0, so the first-page check throws.
            if (firstPageNumber == 0)
                firstPageNumber = 1;

            if (lastPageNumber == 0 || lastPageNumber == -1)
                lastPageNumber = imageCount;

            if (firstPageNumber < 1 || firstPageNumber > lastPageNumber)
                throw new ArgumentException("Invalid first page number");

            if (lastPageNumber < 1 || lastPageNumber > imageCount)
                throw new ArgumentException("Invalid last page number");

            Boolean isCanceled = false;

            if (BeginImageProcessing != null)
            {
                ImageProcessingEventArgs args = new ImageProcessingEventArgs
                {
                    Id = id,
                    FirstPageNumber = firstPageNumber,
                    LastPageNumber = lastPageNumber,
                    CommandName = commandName,
                    Arguments = arguments
                };
                args.UserData = userData;

                BeginImageProcessing(this, args);

                // Cancelling at Begin returns before any page is loaded, and End is not raised.
                isCanceled = args.IsCanceled;
            }

            if (isCanceled)
                return;

            // Load each page in the range and perform the command
            using (RasterCodecs codecs = CreateRasterCodecs(id, userData))
            {
                for (int i = firstPageNumber; i <= lastPageNumber && !isCanceled; i++)
                {
                    // Entries are full paths and are used directly.
                    string fileName = data.SaveData.FilesList[i - 1];
                    // Only the first page of each file is loaded.
                    using (RasterImage image = codecs.Load(fileName, 1))
                    {
                        // Without an ImageProcessing handler, pages are loaded and nothing is
                        // saved.
                        if (ImageProcessing != null)
                        {
                            PageImageProcessingEventArgs args = new PageImageProcessingEventArgs
                            {
                                Id = id,
                                CommandName = commandName,
                                Arguments = arguments,
                                UserData = userData,
                                PageNumber = i,
                                Image = image
                            };
                            ImageProcessing(this, args);
                            isCanceled = args.IsCanceled;

                            // Written over the same file at 32 bits per pixel. A canceled page is
                            // not saved, and the loop stops after it.
                            if (!isCanceled && !args.Skip)
                                codecs.Save(image, fileName, data.SaveData.Format, 32);
                        }
                    }
                }
            }

            // Raise the end event
            if (EndImageProcessing != null)
            {
                ImageProcessingEventArgs args = new ImageProcessingEventArgs
                {
                    Id = id,
                    FirstPageNumber = firstPageNumber,
                    LastPageNumber = lastPageNumber,
                    CommandName = commandName,
                    Arguments = arguments
                };
                // End is raised even after a cancel in the page loop, and IsCanceled tells
                // handlers about it.
                args.IsCanceled = isCanceled;

                EndImageProcessing(this, args);
                if (!isCanceled && args.IsCanceled)
                    isCanceled = args.IsCanceled;
            }
        }

        /// <summary>
        /// Perform the command as a preview for the given image.
        /// </summary>
        /// <param name="id">Session Id.</param>
        /// <param name="pageNumber">The page number to preview.</param>
        /// <param name="commandName">The name of the command to execute. This version does not check the command name.</param>
        /// <param name="arguments">JSON serialized arguments of the command.</param>
        /// <param name="userData">User data.</param>
        public virtual Stream Preview(string id, int pageNumber, string commandName, string arguments, int width, int height, RasterImageFormat format, int bpp, Object userData)
        {
            SessionData data = GetSessionData(id);

            Int32 imageCount = data.SaveData.FilesList.Count;

            if (pageNumber == 0)
                pageNumber = 1;

            if (pageNumber < 1 || pageNumber > imageCount)
                throw new ArgumentException("Invalid page number");

            // Preview never writes the page file. The result is only returned.
            if (format == RasterImageFormat.Unknown)
                format = RasterImageFormat.Png;

            Boolean isCanceled = false;
            Object innerUserData = null;
            MemoryStream outStream = null;
            try
            {
                if (BeginImageProcessing != null)
                {
                    ImageProcessingEventArgs args = new ImageProcessingEventArgs
                    {
                        Id = id,
                        FirstPageNumber = pageNumber,
                        LastPageNumber = pageNumber,
                        CommandName = commandName,
                        Arguments = arguments,
                        IsPreview = true,
                        PreviewWidth = width,
                        PreviewHeight = height
                    };
                    innerUserData = args.UserData = userData;

                    BeginImageProcessing(this, args);
                    isCanceled = args.IsCanceled;
                }

                // Cancelling at Begin returns null before the page is loaded, and End is not
                // raised.
                if (isCanceled)
                    return null;

                // Load the page and perform the command
                using (RasterCodecs codecs = CreateRasterCodecs(id, userData))
                {
                    string fileName = data.SaveData.FilesList[pageNumber - 1];
                    using (RasterImage image = codecs.Load(fileName, 1))
                    {
                        if (ImageProcessing != null)
                        {
                            PageImageProcessingEventArgs args = new PageImageProcessingEventArgs
                            {
                                Id = id,
                                CommandName = commandName,
                                Arguments = arguments,
                                UserData = innerUserData,
                                PageNumber = pageNumber,
                                IsPreview = true,
                                PreviewWidth = width,
                                PreviewHeight = height,
                                Image = image
                            };
                            this.ImageProcessing(this, args);
                            isCanceled = args.IsCanceled;
                            // A stream exists only when a page handler ran and neither cancelled
                            // nor skipped; otherwise null is returned.
                            if (!isCanceled && !args.Skip)
                            {
                                outStream = new MemoryStream();
                                codecs.Save(image, outStream, format, bpp);
                                
                                // Needs a current WCF web operation to set the response headers.
                                WebOperationContext.Current.OutgoingResponse.ContentType = RasterCodecs.GetMimeType(format);
                                WebOperationContext.Current.OutgoingResponse.ContentLength = outStream.Length;
                                
                                outStream.Position = 0;
                            }
                        }
                    }
                }

                // Raise the end event
                if (EndImageProcessing != null)
                {
                    ImageProcessingEventArgs args = new ImageProcessingEventArgs
                    {
                        Id = id,
                        FirstPageNumber = pageNumber,
                        LastPageNumber = pageNumber,
                        CommandName = commandName,
                        Arguments = arguments,
                        IsPreview = true,
                        PreviewWidth = width,
                        PreviewHeight = height
                    };
                    args.IsCanceled = isCanceled;

                    EndImageProcessing(this, args);
                    if (!isCanceled && args.IsCanceled)
                        isCanceled = args.IsCanceled;
                }
            }
            catch (Exception)
            {
                // A partly written stream is released before the exception is rethrown with its
                // original stack.
                if (outStream != null)
                    outStream.Dispose();
                throw;
            }
            finally
            {
                // A cancel set by the End handler also discards an already produced stream, and
                // null is returned.
                if (isCanceled && outStream != null)
                {
                    outStream.Dispose();
                    outStream = null;
                }
            }

            return outStream;
        }

        /// <summary>
        /// Perform a user defined command on the client.
        /// </summary>
        /// <param name="id">Session Id.</param>
        /// <param name="commandName">The name of the command to execute. This version does not check the command name.</param>
        /// <param name="arguments">JSON serialized arguments of the command.</param>
        /// <param name="userData">User data.</param>
        /// <returns>Response from the client depending on command.</returns>
        public virtual Stream Run(string id, string commandName, string arguments, Object userData)
        {
            // Without a callback, null is returned.
            if (RunCommandCallBack == null)
                return null;

            // No session lookup is done, and the id is passed through unchecked.
            var args = new CommandEventArgs
            {
                Id = id,
                CommandName = commandName,
                Arguments = arguments,
                UserData = userData
            };
            return RunCommandCallBack(args);
        }
    }
}
