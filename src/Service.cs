using System;
using System.Linq;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;
using Leadtools.Twain;
using Leadtools;
using Leadtools.Codecs;
using Leadtools.ImageProcessing;
using System.ServiceModel.Description;

namespace Leadtools.Services.Twain
{
   /// <summary>
   /// Contract surface for the scanner service. Every operation on the three interfaces is marked
   /// IsInitiating = true and none IsTerminating, so any call may open a WCF session and none
   /// closes it; session lifetime for Twain is carried by the id string from Init instead.
   /// </summary>
   [ServiceContract]
   public interface ICommandService
   {
      /// <summary>
      /// This is a GET, so every argument arrives through the query string. The UriTemplate names
      /// must match the parameter names exactly, or WCF rejects the contract when the host opens.
      /// Returning Stream lets the implementation choose the content type rather than having WCF
      /// serialize a JSON value.
      /// </summary>
      [OperationContract(Action = "RunCommand", Name = "RunCommand", IsOneWay = false, IsInitiating = true, IsTerminating = false, AsyncPattern = false)]
      [WebGet(UriTemplate = "RunCommand?id={id}&commandName={commandName}&arguments={arguments}&userData={userData}", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
      Stream Run(string id, string commandName, string arguments, object userData);
   }

   /// <summary>
   /// Provides access to the Leadtools.ImageProcessing namespace via the WCF services library
   /// </summary>
   [ServiceContract]
   public interface IImageProcessingService
   {
      /// <summary>
      /// WrappedRequest means the POST body is one JSON object whose member names match the
      /// parameter names, for example {"id":"...","firstPageNumber":1,"lastPageNumber":3,...}. The
      /// reply is not wrapped, and here there is no return value.
      /// </summary>
      [OperationContract(Action = "Run", Name = "Run", IsOneWay = false, IsInitiating = true, IsTerminating = false, AsyncPattern = false)]
      [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
      void Run(string id, int firstPageNumber, int lastPageNumber, string commandName, string arguments, object userData);

      /// <summary>
      /// Shares its query parameters with GetPage apart from commandName and arguments. Because the
      /// result is a Stream built by the service, width, height, format and bpp are passed through
      /// to the implementation; the contract itself puts no range on them. The int and enum
      /// parameters must be convertible from query strings: an unparsable value such as
      /// pageNumber=abc fails in WCF before the implementation is reached.
      /// </summary>
      [OperationContract(Action = "Preview", Name = "Preview", IsOneWay = false, IsInitiating = true, IsTerminating = false, AsyncPattern = false)]
      [WebGet(UriTemplate = "Preview?id={id}&pageNumber={pageNumber}&commandName={commandName}&arguments={arguments}&width={width}&height={height}&format={format}&bpp={bpp}&userData={userData}", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
      Stream Preview(string id, int pageNumber, string commandName, string arguments, int width, int height, RasterImageFormat format, int bpp, object userData);
   }

   /// <summary>
   /// Provides access to the Leadtools.Twain namespace via the WCF services library.
   /// </summary>
   [ServiceContract]
   public interface ITwainService
   {
      /// <summary>
      /// Initializes TWAIN with the specified developer information. Use empty strings for both "manufacturer" and "application" to use the application executable name.
      /// </summary>
      /// <param name="manufacturer">Developer name as it was registered with TWAIN.</param>
      /// <param name="productFamily">Product name as it was registered with TWAIN.</param>
      /// <param name="version">Version.</param>
      /// <param name="application">Application name.</param>
      /// <param name="userData">The user data to pass to the event handlers.</param>
      /// <returns>New ID for the twainoperation</returns>
      [OperationContract(Action = "Init", Name = "Init", IsOneWay = false, IsInitiating = true, IsTerminating = false, AsyncPattern = false)]
      [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
      string Init(string manufacturer, string productFamily, string version, string application, object userData);
      
      /// <summary>
      /// Returns the status information about the Source's acquisition state, the page count, and the Source connection state.
      /// </summary>
      /// <param name="id">The ID returned from Init</param>
      /// <param name="userData">The user data to pass to the event handlers.</param>
      /// <returns>Current status</returns>
      [OperationContract(Action = "GetStatus", Name = "GetStatus", IsOneWay = false, IsInitiating = true, IsTerminating = false, AsyncPattern = false)]
      [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
      TwainStatus GetStatus(string id, object userData);

      /// <summary>
      /// Returns a bool value indicating if the Source has not reached a fatal error state.
      /// </summary>
      /// <param name="id">The ID returned from Init</param>
      /// <param name="userData">The user data to pass to the event handlers.</param>
      /// <returns>true if good, false if not</returns>
      [OperationContract(Action = "IsAvailable", Name = "IsAvailable", IsOneWay = false, IsInitiating = true, IsTerminating = false, AsyncPattern = false)]
      [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
      bool IsAvailable(string id, object userData);

      /// <summary>
      /// Returns information about the TWAIN sources connected to a computer.
      /// </summary>
      /// <param name="id">The ID returned from Init</param>
      /// <param name="userData">The user data to pass to the event handlers.</param>
      /// <returns>Array of sources</returns>
      [OperationContract(Action = "QuerySourceInformation", Name = "QuerySourceInformation", IsOneWay = false, IsInitiating = true, IsTerminating = false, AsyncPattern = false)]
      [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
      TwainSourceInformation[] QuerySourceInformation(string id, object userData);
      
      /// <summary>
      /// Selects a Source for the TwainSession.
      /// </summary>
      /// <param name="id">The ID returned from Init</param>
      /// <param name="sourceName">The name of the Source to select.</param>
      /// <param name="userData">The user data to pass to the event handlers.</param>
      [OperationContract(Action = "SelectSource", Name = "SelectSource", IsOneWay = false, IsInitiating = true, IsTerminating = false, AsyncPattern = false)]
      [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
      void SelectSource(string id, string sourceName, object userData);

      /// <summary>
      /// Begins acquiring images from the TWAIN source. This operation is asynchronous.
      /// </summary>
      /// <param name="id">The ID returned from Init</param>
      /// <param name="flags">Various flags that specify which user interface to display when acquiring images.</param>
      /// <param name="userData">The user data to pass to the event handlers.</param>
      [OperationContract(Action = "Acquire", Name = "Acquire", IsOneWay = false, IsInitiating = true, IsTerminating = false, AsyncPattern = false)]
      [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
      void Acquire(string id, TwainUserInterfaceFlags flags, object userData);

      /// <summary>
      /// Aborts the current acquisition (image scan) operation. This operation is asynchronous.
      /// </summary>
      /// <param name="id">The ID returned from Init</param>
      /// <param name="userData">The user data to pass to the event handlers.</param>
      [OperationContract(Action = "AbortAcquire", Name = "AbortAcquire", IsOneWay = false, IsInitiating = true, IsTerminating = false, AsyncPattern = false)]
      [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
      void AbortAcquire(string id, object userData);

      /// <summary>
      /// Sets a capability (property or trait) on the selected TWAIN source.
      /// </summary>
      /// <param name="id">The ID returned from Init</param>
      /// <param name="capabilityType">The TWAIN capability to set.</param>
      /// <param name="itemType">An item of a capability container to set.</param>
      /// <param name="value">Object with the new value. The type of the object depends on the capability and the item being set.</param>
      /// <param name="userData">The user data to pass to the event handlers.</param>
      [OperationContract(Action = "SetCapabilityValue", Name = "SetCapabilityValue", IsOneWay = false, IsInitiating = true, IsTerminating = false, AsyncPattern = false)]
      [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
      void SetCapabilityValue(string id, TwainCapabilityType capabilityType, TwainItemType itemType, string value, object userData);

      /// <summary>
      /// Gets a capability (property or trait) from the TWAIN source.
      /// </summary>
      /// <param name="id">The ID returned from Init</param>
      /// <param name="capabilityType">The TWAIN capability to set.</param>
      /// <param name="mode">Specifies the type of data being requested.</param>
      /// <param name="userData">The user data to pass to the event handlers.</param>
      /// <returns>A stream holding the value</returns>
      [OperationContract(Action = "GetCapability", Name = "GetCapability", IsOneWay = false, IsInitiating = true, IsTerminating = false, AsyncPattern = false)]
      [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
      Stream GetCapability(string id, TwainCapabilityType capabilityType, TwainGetCapabilityMode mode, object userData);

      /// <summary>
      /// Returns an image in memory.
      /// </summary>
      /// <param name="id">The ID returned from Init</param>
      /// <param name="pageNumber">One-based page number. Use 1 for single-page documents.</param>
      /// <param name="format">Format of loaded image.</param>
      /// <param name="bpp">Bits per pixel of loaded image.</param>
      /// <param name="width">Desired image width. Use zero to ignore.</param>
      /// <param name="height">Desired image height. When width is zero, this parameter is ignored. When width is non-zero, and height is zero, image height is computed automatically at the desired width. Otherwise, the image is resized to the desired width and height.</param>
      /// <param name="userData">The user data to pass to the event handlers.</param>
      /// <returns>A stream holding the image in memory</returns>
      [OperationContract(Action = "GetPage", Name = "GetPage", IsOneWay = false, IsInitiating = true, IsTerminating = false, AsyncPattern = false)]
      [WebGet(UriTemplate = "GetPage?id={id}&pageNumber={pageNumber}&format={format}&bpp={bpp}&width={width}&height={height}&userData={userData}", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
      Stream GetPage(string id, int pageNumber, RasterImageFormat format, int bpp, int width, int height, object userData);

      /// <summary>
      /// Deletes an image from the internal page store.
      /// </summary>
      /// <param name="id">The ID returned from Init</param>
      /// <param name="pageNumber">One-based page number.  Use 1 for single-page documents. The page is removed from the cache, and subsequent pages are renumbered.</param>
      /// <param name="userData">The user data to pass to the event handlers.</param>
      [OperationContract(Action = "DeletePage", Name = "DeletePage", IsOneWay = false, IsInitiating = true, IsTerminating = false, AsyncPattern = false)]
      [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
      void DeletePage(string id, int pageNumber, object userData);

      /// <summary>
      /// Stops a paused acquisition.
      /// </summary>
      /// <param name="id">The ID returned from Init</param>
      /// <param name="userData">The user data to pass to the event handlers.</param>
      [OperationContract(Action = "Stop", Name = "Stop", IsOneWay = false, IsInitiating = true, IsTerminating = false, AsyncPattern = false)]
      [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
      void Stop(string id, object userData);

      /// <summary>
      /// Resumes a paused acquisition.
      /// </summary>
      /// <param name="id">The ID returned from Init</param>
      /// <param name="userData">The user data to pass to the event handlers.</param>
      [OperationContract(Action = "Start", Name = "Start", IsOneWay = false, IsInitiating = true, IsTerminating = false, AsyncPattern = false)]
      [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
      void Start(string id, object userData);

      /// <summary>
      /// Sets the version of the TwainSession.
      /// </summary>
      /// <param name="version">Desired version.</param>
      /// <param name="userData">The user data to pass to the event handlers.</param>
      /// <returns>Version set.</returns>
      [OperationContract(Action = "SetVersion", Name = "SetVersion", IsOneWay = false, IsInitiating = true, IsTerminating = false, AsyncPattern = false)]
      [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
      string SetVersion(TwainVersion version, object userData);
   }
}
