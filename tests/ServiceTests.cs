/*
 * Runs one test per operation that a web page or the embedding program performs, through the
 * shared fixture's host. HTTP calls go through `Client`. Service events, `GetImage` and `SetImage`
 * go through `ServiceFixture.Service`, and every handler a test adds is removed in a `finally`, so
 * no other test in the shared collection sees it. Two tests start the program itself as a child
 * process: one serves until Enter is sent, the other registers and removes a link protocol.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Leadtools.Services.Twain.Host;
using Microsoft.Win32;
using Xunit;

namespace Leadtools.Services.Twain.Tests
{
   /// <summary>
   /// One test for each thing that a web page or the embedding program does with the service,
   /// through the start program's hosting code.
   /// </summary>
   [Collection("service")]
   public class ServiceTests
   {
      readonly ServiceFixture _fixture;
      readonly Client _client;

      public ServiceTests(ServiceFixture fixture)
      {
         _fixture = fixture;
         _client = fixture.Client;
      }

      /// <summary>
      /// The start program in the build output; the test runner may run a shadow copy of it.
      /// </summary>
      static readonly string ProgramFile = new Uri(typeof(Program).Assembly.CodeBase).LocalPath;

      static Process StartProgram(string arguments, Action<ProcessStartInfo> setUp = null)
      {
         // The path is quoted in case it holds spaces. Standard input and output are redirected,
         // so a test can read the "Serving on" line and send Enter.
         var start = new ProcessStartInfo("mono", "\"" + ProgramFile + "\" " + arguments)
         {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
         };
         // Runs before `Process.Start`, so environment variables set here reach the child.
         setUp?.Invoke(start);
         return Process.Start(start);
      }

      static int Argb(Reply page)
      {
         // The centre pixel stands for the whole page, since each page is a single color.
         using (Bitmap image = page.Image)
            return image.GetPixel(image.Width / 2, image.Height / 2).ToArgb();
      }

      [Fact]
      public void StartProgramServesTheThreeContractsUntilEnterThenClosesEverySession()
      {
         var client = new Client(ServiceFixture.FreeAddress());
         // A fresh configuration folder, passed as `XDG_CONFIG_HOME`, gives the child program's
         // page files a place that can be counted and then checked for removal.
         string config = Path.Combine(Path.GetTempPath(), "config-" + Guid.NewGuid().ToString("N"));
         using (Process program = StartProgram("", start =>
         {
            start.EnvironmentVariables["TWAIN_SERVICE_ADDRESS"] = client.Address;
            start.EnvironmentVariables["TWAIN_STANDIN_SOURCES"] = _fixture.Sources;
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = config;
         }))
         {
            // The child's first output line confirms that it listens before any call is made.
            Assert.StartsWith("Serving on " + client.Address, program.StandardOutput.ReadLine());
            string id = client.Scan("A");
            // Three `.png` files are found under the configuration folder after scanning source A.
            Assert.Equal(3, Directory.GetFiles(config, "*.png", SearchOption.AllDirectories).Length);
            Assert.Equal("image/png", client.Preview(id, 1, "{\"width\":4,\"height\":3}").ContentType);
            Assert.Equal(HttpStatusCode.OK, client.Command(id, "{\"pageNumber\":1,\"width\":4,\"height\":3}").Status);

            // Enter ends the program; it should exit with code 0 within 30 seconds.
            program.StandardInput.WriteLine();
            Assert.True(program.WaitForExit(30000));
            Assert.Equal(0, program.ExitCode);
         }
         // No page files are left after exit, so closing the program closes every session.
         Assert.Empty(Directory.GetFiles(config, "*.png", SearchOption.AllDirectories));
         // Nothing listens any more, so `Send` gets no response and its `WebException` propagates.
         Assert.Throws<WebException>(() => client.Send("GetStatus", new { id = "x" }));
         Directory.Delete(config, true);
      }

      [Fact]
      public void InitStartAndStopOpenAndCloseASession()
      {
         var started = new List<string>();
         var stopped = new List<string>();
         EventHandler<ClientConnectionEventArgs> onStarted = (sender, e) => started.Add(e.Id);
         EventHandler<ClientConnectionEventArgs> onStopped = (sender, e) => stopped.Add(e.Id);
         _fixture.Service.ClientStarted += onStarted;
         _fixture.Service.ClientStopped += onStopped;
         try
         {
            // No source is selected, yet `Acquire` still scans, and `GetStatus` reports A as the
            // source.
            string id = _client.Scan(null);
            // A second `Init` gets a different id, but without `Start` it raises no
            // `ClientStarted`, so the list still holds only the first id.
            Assert.NotEqual(id, _client.Post<string>("Init", new { }));
            Assert.Equal(new[] { id }, started);
            Assert.Equal("A", _client.Status(id)["selectedSource"]);
            // Each session keeps its pages in a folder named by its id under
            // `Application.UserAppDataPath`.
            string folder = Path.Combine(Application.UserAppDataPath, id);
            Assert.Equal(3, Directory.GetFiles(folder).Length);

            _client.Post("Stop", new { id });
            // `Stop` removes the session's folder and raises `ClientStopped` with the same id.
            Assert.False(Directory.Exists(folder));
            Assert.Equal(new[] { id }, stopped);
         }
         finally
         {
            _fixture.Service.ClientStarted -= onStarted;
            _fixture.Service.ClientStopped -= onStopped;
         }
      }

      [Fact]
      public void SourcesAreFoundAndChosen()
      {
         string id = _client.Session();
         Assert.True(_client.Post<bool>("IsAvailable", new { id }));
         var sources = _client.Post<List<Dictionary<string, string>>>("QuerySourceInformation", new { id });
         // Sources are listed in the order A, B, matching the folders the fixture wrote.
         Assert.Equal(new[] { "A", "B" }, sources.Select(source => source["productName"]));

         _client.Post("SelectSource", new { id, sourceName = "B" });
         Assert.Equal("B", _client.Status(id)["selectedSource"]);

         // An unknown name still answers OK (`Post` asserts it). The error appears in `GetStatus`
         // with code 3, and the earlier choice of B stays in place.
         _client.Post("SelectSource", new { id, sourceName = "Nope" });
         var status = _client.Status(id);
         var error = (Dictionary<string, object>)status["error"];
         Assert.Equal(3, error["code"]);
         Assert.Contains("'Nope'", (string)error["message"]);
         Assert.Equal("B", status["selectedSource"]);

         // `SetVersion` takes no session id, and it answers a refused version with a message as
         // its body instead of an HTTP error.
         Assert.Equal("Success", _client.Post<string>("SetVersion", new { version = 2 }));
         Assert.Equal("TWAIN version 7 is not supported", _client.Post<string>("SetVersion", new { version = 7 }));
      }

      [Fact]
      public void ASettingSetIsWhatALaterGetShows()
      {
         const int xResolution = 0x1118;
         string id = _client.Session();
         var range = (Dictionary<string, object>)_client.Capability(id, xResolution)["range"];
         // Range values come back as strings: minimum 50, maximum 600, current 200.
         Assert.Equal(new object[] { "50", "600", "200" }, new[] { range["minimumValue"], range["maximumValue"], range["currentValue"] });

         _client.Post("SetCapabilityValue", new { id, capabilityType = xResolution, itemType = 7, value = "300" });
         var current = _client.Capability(id, xResolution, 2);
         // Mode 2 answers with a container of type 5 holding the single value just set.
         Assert.Equal(5, ((Dictionary<string, object>)current["information"])["containerType"]);
         Assert.Equal("300", ((Dictionary<string, object>)current["oneValue"])["value"]);

         // Unlike an out-of-range number, a value that isn't a number gets an HTTP 500.
         Reply refused = _client.Send("SetCapabilityValue", new { id, capabilityType = xResolution, itemType = 7, value = "abc" });
         Assert.Equal(HttpStatusCode.InternalServerError, refused.Status);
      }

      [Fact]
      public void AcquireSavesOnePngPerFedPageAndAbortCancelsAtTheFirst()
      {
         string id = _client.Session("A");
         // The abort comes before `Acquire`, which then stops at the first page and saves none.
         // The next `Acquire` scans all three pages, so the abort applies only once.
         _client.Post("AbortAcquire", new { id });
         _client.Post("Acquire", new { id, flags = 0 });
         Assert.Equal(0, _client.Status(id)["pagesCount"]);

         _client.Post("Acquire", new { id, flags = 0 });
         Assert.Equal(3, _client.Status(id)["pagesCount"]);
         string folder = Path.Combine(Application.UserAppDataPath, id);
         // Files are sorted by name before comparing, since `GetFiles` returns them in no set
         // order.
         Assert.Equal(new[] { "1.png", "2.png", "3.png" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name));
         Assert.Equal(Color.Lime.ToArgb(), Argb(_client.Page(id, 2)));
      }

      [Fact]
      public void APageComesInTheAskedFormatAndADeletedPageIsGone()
      {
         string id = _client.Scan("A");
         // Only the format changes; the JPEG keeps the page's 40x20 size.
         Reply jpeg = _client.Page(id, 1, format: "Jpeg");
         Assert.Equal("image/jpeg", jpeg.ContentType);
         using (Bitmap image = jpeg.Image)
            Assert.Equal(new Size(40, 20), image.Size);

         // Pages after a deleted one move down: the green page 2 becomes page 1.
         _client.Post("DeletePage", new { id, pageNumber = 1 });
         Assert.Equal(2, _client.Status(id)["pagesCount"]);
         Assert.Equal(Color.Lime.ToArgb(), Argb(_client.Page(id, 1)));
      }

      [Fact]
      public void RunChangesThePagesAndPreviewOnlyAnswers()
      {
         string id = _client.Scan("A");
         var events = new List<string>();
         EventHandler<ImageProcessingEventArgs> onBegin = (sender, e) => events.Add("Begin " + e.FirstPageNumber + "-" + e.LastPageNumber);
         EventHandler<PageImageProcessingEventArgs> onPage = (sender, e) => events.Add("Page " + e.PageNumber);
         EventHandler<ImageProcessingEventArgs> onEnd = (sender, e) => events.Add("End " + e.FirstPageNumber + "-" + e.LastPageNumber);
         _fixture.Service.BeginImageProcessing += onBegin;
         _fixture.Service.ImageProcessing += onPage;
         _fixture.Service.EndImageProcessing += onEnd;
         try
         {
            // A first page of 0 and a last page of -1 cover every page; the `Begin` and `End`
            // events report the range as 1-3.
            _client.Post("Run", new { id, firstPageNumber = 0, lastPageNumber = -1, commandName = "Resize", arguments = "{\"width\":10,\"height\":6}" });
         }
         finally
         {
            _fixture.Service.BeginImageProcessing -= onBegin;
            _fixture.Service.ImageProcessing -= onPage;
            _fixture.Service.EndImageProcessing -= onEnd;
         }
         Assert.Equal(new[] { "Begin 1-3", "Page 1", "Page 2", "Page 3", "End 1-3" }, events);
         using (Bitmap page = _client.Page(id, 3).Image)
            Assert.Equal(new Size(10, 6), page.Size);

         // `Preview` answers with a resized copy, and page 2 keeps the 10x6 size `Run` gave it.
         Reply preview = _client.Preview(id, 2, "{\"width\":4,\"height\":3}");
         Assert.Equal("image/png", preview.ContentType);
         using (Bitmap image = preview.Image)
            Assert.Equal(new Size(4, 3), image.Size);
         using (Bitmap page = _client.Page(id, 2).Image)
            Assert.Equal(new Size(10, 6), page.Size);

         // Setting `IsCanceled` in `BeginImageProcessing` makes `Preview` answer with an empty
         // body.
         EventHandler<ImageProcessingEventArgs> cancel = (sender, e) => e.IsCanceled = true;
         _fixture.Service.BeginImageProcessing += cancel;
         try
         {
            Assert.Empty(_client.Preview(id, 2, "{\"width\":4,\"height\":3}").Body);
         }
         finally
         {
            _fixture.Service.BeginImageProcessing -= cancel;
         }
      }

      [Fact]
      public void RunCommandAnswersWithTheCallbacksStream()
      {
         string id = _client.Scan("A");
         // The arguments name the page (2) along with the size.
         Reply reply = _client.Command(id, "{\"pageNumber\":2,\"width\":7,\"height\":9}");
         Assert.Equal("application/json", reply.ContentType);
         // The answer is a JSON body echoing the new size, and page 2 is resized to 7x9.
         Assert.Equal("{\"width\":7,\"height\":9}", reply.Text);
         using (Bitmap page = _client.Page(id, 2).Image)
            Assert.Equal(new Size(7, 9), page.Size);
      }

      [Fact]
      public void TheEmbeddingProgramReadsAndReplacesAPage()
      {
         string id = _client.Scan("A");
         // `GetImage` hands over a `RasterImage` of page 3 (blue), which the `using` disposes.
         using (RasterImage third = _fixture.Service.GetImage(id, 3))
         {
            Assert.Equal(40, third.ImageWidth);
            // `SetImage` replaces page 1 with it, so page 1's centre turns blue.
            _fixture.Service.SetImage(id, third, 1);
         }
         Assert.Equal(Color.Blue.ToArgb(), Argb(_client.Page(id, 1)));
      }

      [Fact]
      public void TheLinkProtocolIsRegisteredAndRemoved()
      {
         // A name unique to this run keeps the registry key from clashing with another run or
         // protocol.
         string name = "twain-link-" + Guid.NewGuid().ToString("N");
         using (Process program = StartProgram("register " + name))
            Assert.True(program.WaitForExit(30000));
         using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\" + name))
         {
            // The empty `URL Protocol` value, the icon and the open command all point at the
            // program file, and `%1` passes the link on to it.
            Assert.Equal("", key.GetValue("URL Protocol"));
            Assert.Equal("\"" + ProgramFile + "\",1", key.OpenSubKey("DefaultIcon").GetValue(""));
            Assert.Equal("\"" + ProgramFile + "\" \"%1\"", key.OpenSubKey(@"shell\open\command").GetValue(""));
         }

         using (Process program = StartProgram("unregister " + name))
            Assert.True(program.WaitForExit(30000));
         // `unregister` removes the whole key.
         Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\" + name));
      }

      [Fact]
      public void ScanningAfterADeleteKeepsEveryPage()
      {
         // Deleting page 1 leaves green and blue, and `Acquire` then adds red, green and blue
         // after them, so the result is five pages in that order.
         string id = _client.Scan("A");
         _client.Post("DeletePage", new { id, pageNumber = 1 });
         _client.Post("Acquire", new { id, flags = 0 });
         var colors = Enumerable.Range(1, 5).Select(page => Argb(_client.Page(id, page)));
         Assert.Equal(new[] { Color.Lime, Color.Blue, Color.Red, Color.Lime, Color.Blue }.Select(color => color.ToArgb()), colors);
      }
   }
}
