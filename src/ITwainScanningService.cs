using System.ServiceModel;

namespace Leadtools.Services.Twain
{
   /// <summary>
   /// Joins the three contracts, so that one endpoint serves them all.
   /// </summary>
   [ServiceContract]
   public interface ITwainScanningService : ITwainService, IImageProcessingService, ICommandService
   {
   }
}
