using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Leadtools.ImageProcessing;

namespace Leadtools.Services.Twain.Host
{
   /// <summary>
   /// Hosts TwainScanningService on a localhost address, and shows how a program embeds it: its
   /// page handler and command callback carry out one command, "Resize", whose arguments are
   /// {"width":W,"height":H} (the command callback also takes "pageNumber").
   /// </summary>
   public static class Program
   {
      public const string DefaultAddress = "http://localhost:8733/TwainService/";

      /// <summary>
      /// "register NAME" or "unregister NAME" adds or removes the link protocol NAME. Otherwise
      /// (the link that starts the program is its argument) the service runs on the address in
      /// TWAIN_SERVICE_ADDRESS, else DefaultAddress, until Enter or the end of input.
      /// </summary>
      public static int Main(string[] args)
      {
         if (args.Length == 2 && args[0] == "register")
            Utils.RegisterAppUrl(args[1]);
         else if (args.Length == 2 && args[0] == "unregister")
            Utils.UnregisterAppUrl(args[1]);
         else
         {
            ServiceHost host = Open(new Uri(Environment.GetEnvironmentVariable("TWAIN_SERVICE_ADDRESS") ?? DefaultAddress));
            Console.WriteLine("Serving on " + host.BaseAddresses[0] + " - press Enter to stop.");
            Console.ReadLine();
            Close(host);
         }
         return 0;
      }

      /// <summary>
      /// Opens the service, owned by a hidden form, with one endpoint for its three contracts.
      /// </summary>
      public static ServiceHost Open(Uri address)
      {
         // Each session makes a form on a WCF thread; the form must not take that thread's
         // synchronization context, or later work posted there waits for a message loop.
         WindowsFormsSynchronizationContext.AutoInstall = false;
         var service = new TwainScanningService(new Form().Handle);
         service.ImageProcessing += (sender, e) => e.Skip = !Carry(e.CommandName, e.Arguments, e.Image);
         service.RunCommandCallBack = args =>
         {
            int pageNumber = new JavaScriptSerializer().Deserialize<Dictionary<string, int>>(args.Arguments)["pageNumber"];
            using (RasterImage image = service.GetImage(args.Id, pageNumber))
            {
               if (!Carry(args.CommandName, args.Arguments, image))
                  return null;
               service.SetImage(args.Id, image, pageNumber);
               WebOperationContext.Current.OutgoingResponse.ContentType = "application/json";
               return new MemoryStream(Encoding.UTF8.GetBytes("{\"width\":" + image.ImageWidth + ",\"height\":" + image.ImageHeight + "}"));
            }
         };

         var host = new ServiceHost(service, address);
         host.AddServiceEndpoint(typeof(ITwainScanningService), new WebHttpBinding(), "").Behaviors.Add(new MonoWebHttpBehavior());
         host.Open();
         return host;
      }

      /// <summary>
      /// Closes the host, then disposes the service, which closes every session.
      /// </summary>
      public static void Close(ServiceHost host)
      {
         host.Close();
         ((IDisposable)host.SingletonInstance).Dispose();
      }

      /// <summary>
      /// Carries out the command on the image; false when the command is not "Resize".
      /// </summary>
      static bool Carry(string commandName, string arguments, RasterImage image)
      {
         if (commandName != "Resize")
            return false;
         var size = new JavaScriptSerializer().Deserialize<Dictionary<string, int>>(arguments);
         new SizeCommand(size["width"], size["height"], RasterSizeFlags.Resample).Run(image);
         return true;
      }
   }
}
