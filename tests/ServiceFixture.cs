/*
 * Starts the service host on a free local port, fed with page files written to a fresh temporary
 * folder, and lets the tests call it as a web page would. The fixture writes the pages first, sets
 * `TWAIN_STANDIN_SOURCES` to that folder, then opens the host at the client's address.
 * `ServiceCollection` makes xUnit share one fixture among every class in the "service" collection
 * and run those classes one after another, and `Dispose` closes the host and deletes the folder
 * after the last test. `Client.Send` turns each call into a `Reply`, with non-success answers kept
 * instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text;
using System.Web.Script.Serialization;
using Leadtools.Services.Twain.Host;
using Xunit;

namespace Leadtools.Services.Twain.Tests
{
   /// <summary>
   /// The start program's host on a free localhost port, with the stand-in scanner fed from
   /// pages written here: source A holds a red, a green and a blue page, source B one white page
   /// at 200x100 DPI (pages/, since libgdiplus writes no resolution into a PNG); every page is
   /// 40x20.
   /// </summary>
   public sealed class ServiceFixture : IDisposable
   {
      /// <summary>
      /// The GUID gives each run its own folder, so runs neither share pages nor leave them behind
      /// for each other.
      /// </summary>
      public readonly string Sources = Path.Combine(Path.GetTempPath(), "sources-" + Guid.NewGuid().ToString("N"));
      public readonly ServiceHost Host;
      public readonly Client Client;

      public ServiceFixture()
      {
         // `Color.Lime` is pure green (0,255,0), which the tests compare pixels against.
         WritePage("1.png", Color.Red);
         WritePage("2.png", Color.Lime);
         WritePage("3.png", Color.Blue);
         Directory.CreateDirectory(Path.Combine(Sources, "B"));
         // The B page is copied from the build output instead of drawn, since a drawn page would
         // carry no resolution of its own.
         File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pages", "200x100dpi.png"), Path.Combine(Sources, "B", "1.png"));
         // Set before `Program.Open`, so the host starts with these sources in place; ServiceTests
         // passes the same folder to the program it starts.
         Environment.SetEnvironmentVariable("TWAIN_STANDIN_SOURCES", Sources);
         // The client comes first, because its address is the URI the host opens on.
         Client = new Client(FreeAddress());
         Host = Program.Open(new Uri(Client.Address));
      }

      /// <summary>
      /// ServiceTests reaches the service object through this cast, to hook its events and call
      /// `GetImage` and `SetImage`.
      /// </summary>
      public TwainScanningService Service => (TwainScanningService)Host.SingletonInstance;

      public static string FreeAddress()
      {
         // Port 0 lets the system pick an unused port, which is read back before the listener is
         // stopped.
         var listener = new TcpListener(IPAddress.Loopback, 0);
         listener.Start();
         int port = ((IPEndPoint)listener.LocalEndpoint).Port;
         listener.Stop();
         return "http://localhost:" + port + "/TwainService/";
      }

      void WritePage(string name, Color color)
      {
         // `CreateDirectory` does nothing if the folder already exists, so each call to this
         // method may run it.
         Directory.CreateDirectory(Path.Combine(Sources, "A"));
         using (var page = new Bitmap(40, 20))
         using (var graphics = Graphics.FromImage(page))
         {
            graphics.Clear(color);
            page.Save(Path.Combine(Sources, "A", name), ImageFormat.Png);
         }
      }

      public void Dispose()
      {
         // The host is closed before the folder is deleted.
         Program.Close(Host);
         Directory.Delete(Sources, true);
      }
   }

   [CollectionDefinition("service")]
   public class ServiceCollection : ICollectionFixture<ServiceFixture>
   {
   }

   public class Reply
   {
      public HttpStatusCode Status;
      public string ContentType;
      public byte[] Body;
      public string Text => Encoding.UTF8.GetString(Body);
      /// <summary>
      /// `new Bitmap` throws on an empty or non-image body, so tests that expect no body check
      /// `Body` instead.
      /// </summary>
      public Bitmap Image => new Bitmap(new MemoryStream(Body));
   }

   /// <summary>
   /// Calls the service over HTTP as a web page does: POST with a JSON body, GET with a query.
   /// </summary>
   public class Client
   {
      public readonly string Address;
      /// <summary>
      /// Used for both directions: it serializes request bodies (anonymous objects) and
      /// deserializes answers.
      /// </summary>
      static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

      public Client(string address)
      {
         Address = address;
      }

      /// <summary>
      /// With no body this is a GET, with the query already in `path`. With a body it is a POST
      /// whose JSON is written before the response is requested.
      /// </summary>
      public Reply Send(string path, object body = null)
      {
         var request = (HttpWebRequest)WebRequest.Create(Address + path);
         if (body != null)
         {
            request.Method = "POST";
            request.ContentType = "application/json";
            byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(body));
            using (Stream stream = request.GetRequestStream())
               stream.Write(bytes, 0, bytes.Length);
         }
         HttpWebResponse response;
         try
         {
            response = (HttpWebResponse)request.GetResponse();
         }
         catch (WebException ex) when (ex.Response != null)
         {
            // A response with an error status is returned like any other, so callers can check
            // `Status`. A `WebException` with no response at all, such as when nothing listens, is
            // left to the caller.
            response = (HttpWebResponse)ex.Response;
         }
         using (response)
         using (var received = new MemoryStream())
         {
            response.GetResponseStream().CopyTo(received);
            return new Reply { Status = response.StatusCode, ContentType = response.ContentType, Body = received.ToArray() };
         }
      }

      public string Post(string operation, object body)
      {
         Reply reply = Send(operation, body);
         // The message carries the answer's text, so a failing call shows the service's error.
         Assert.True(reply.Status == HttpStatusCode.OK, operation + ": " + reply.Text);
         return reply.Text;
      }

      public T Post<T>(string operation, object body)
      {
         // Answers are JSON, so `Init` answers with a quoted id that becomes a plain string here.
         return Json.Deserialize<T>(Post(operation, body));
      }

      /// <summary>
      /// Init and Start, then the source chosen when one is named.
      /// </summary>
      public string Session(string source = null)
      {
         string id = Post<string>("Init", new { manufacturer = "", productFamily = "", version = "", application = "" });
         Post("Start", new { id });
         if (source != null)
            Post("SelectSource", new { id, sourceName = source });
         return id;
      }

      public string Scan(string source)
      {
         string id = Session(source);
         Post("Acquire", new { id, flags = 0 });
         return id;
      }

      public Dictionary<string, object> Status(string id)
      {
         return Post<Dictionary<string, object>>("GetStatus", new { id });
      }

      /// <summary>
      /// A width and height of 0 ask for the page at its own size.
      /// </summary>
      public Reply Page(string id, int pageNumber, int width = 0, int height = 0, string format = "Png")
      {
         return Send("GetPage?id=" + id + "&pageNumber=" + pageNumber + "&format=" + format + "&bpp=0&width=" + width + "&height=" + height + "&userData=x");
      }

      /// <summary>
      /// The Resize command: Preview of a page, or RunCommand, whose arguments name the page.
      /// </summary>
      public Reply Preview(string id, int pageNumber, string arguments)
      {
         // Only the arguments are escaped, since they carry JSON; the other values are plain
         // tokens.
         return Send("Preview?id=" + id + "&pageNumber=" + pageNumber + "&commandName=Resize&arguments=" + Uri.EscapeDataString(arguments) + "&width=0&height=0&format=Png&bpp=0&userData=x");
      }

      public Reply Command(string id, string arguments)
      {
         return Send("RunCommand?id=" + id + "&commandName=Resize&arguments=" + Uri.EscapeDataString(arguments) + "&userData=x");
      }

      public Dictionary<string, object> Capability(string id, int capabilityType, int mode = 1)
      {
         // Mode 1 is what most tests read; the tests also pass modes 2 and 3 explicitly.
         return Post<Dictionary<string, object>>("GetCapability", new { id, capabilityType, mode });
      }
   }
}
