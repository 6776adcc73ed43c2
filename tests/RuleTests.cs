/*
 * Checks the service's rules as a web page sees them, over HTTP through the shared `Client`: how
 * `GetPage` scales pages, how capability values are parsed and written back, how a failure waits
 * in `GetStatus`, and how bad page numbers and page ranges are refused. Each test opens its own
 * session, through `Scan` for source A (three 40x20 pages) or B (one page at 200x100 DPI), or
 * through `Session` for no pages. Failures show either as an HTTP 500, as an empty body, or only
 * in the error object that `GetStatus` returns later.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Net;
using Xunit;

namespace Leadtools.Services.Twain.Tests
{
   /// <summary>
   /// The rules that the service's operations rest on, seen over HTTP as a web page sees them.
   /// </summary>
   [Collection("service")]
   public class RuleTests
   {
      /// <summary>
      /// Capability numbers sent as `capabilityType`; the `SupportedCapabilities` array lists its
      /// numbers as decimal strings, so `XResolution` 0x1118 appears there as "4376".
      /// </summary>
      const int PixelType = 0x0101, FeederEnabled = 0x1002, SupportedCapabilities = 0x1005, Frames = 0x1114, XResolution = 0x1118;
      readonly Client _client;

      public RuleTests(ServiceFixture fixture)
      {
         _client = fixture.Client;
      }

      /// <summary>
      /// Several tests read this twice in a row, because the second read shows what `GetStatus`
      /// reports once the first error has been taken.
      /// </summary>
      Dictionary<string, object> Error(string id)
      {
         return (Dictionary<string, object>)_client.Status(id)["error"];
      }

      /// <summary>
      /// Picks one container (`oneValue`, `enumeration`, `array` or `range`) out of a
      /// `GetCapability` answer; the cast fails if that container is missing.
      /// </summary>
      static Dictionary<string, object> Part(Dictionary<string, object> capability, string container)
      {
         return (Dictionary<string, object>)capability[container];
      }

      [Fact]
      public void GetPageScalesAsResizeImageSays()
      {
         string id = _client.Scan("A");
         // A width or height of 0 leaves that side to follow the page's aspect ratio.
         Size Sized(int width, int height)
         {
            using (Bitmap page = _client.Page(id, 1, width, height).Image)
               return page.Size;
         }
         // Source A's pages are 40x20, so a width of 20 gives a height of 20*20/40 = 10.
         Assert.Equal(new Size(20, 10), Sized(20, 0));
         Assert.Equal(new Size(10, 5), Sized(0, 5));
         // A box larger than the page leaves it at 40x20, so pages are shrunk to fit but never
         // enlarged.
         Assert.Equal(new Size(40, 20), Sized(50, 50));
         Assert.Equal(new Size(40, 20), Sized(50, 0));
         // Both sides given: the smaller scale wins, min(10/40, 30/20) = 0.25, so 40x20 becomes
         // 10x5.
         Assert.Equal(new Size(10, 5), Sized(10, 30));

         // 200x100 DPI: the height is stretched to the higher resolution first.
         string unequal = _client.Scan("B");
         // Source B's page is 40x20 pixels at 200x100 DPI, so its height becomes 20*200/100 = 40.
         using (Bitmap page = _client.Page(unequal, 1).Image)
            Assert.Equal(new Size(40, 40), page.Size);
      }

      [Fact]
      public void SettingsOfEachItemTypeAreParsedAndEachContainerIsWritten()
      {
         string id = _client.Session();
         // The margins go in as strings in camelCase and come back as numbers in PascalCase; 4.5
         // shows that fractions are kept.
         _client.Post("SetCapabilityValue", new { id, capabilityType = Frames, itemType = 8, value = "{\"leftMargin\":\"1\",\"topMargin\":\"2\",\"rightMargin\":\"3\",\"bottomMargin\":\"4.5\"}" });
         Assert.Equal("{\"LeftMargin\":1,\"TopMargin\":2,\"RightMargin\":3,\"BottomMargin\":4.5}", Part(_client.Capability(id, Frames), "oneValue")["value"]);

         _client.Post("SetCapabilityValue", new { id, capabilityType = FeederEnabled, itemType = 6, value = "false" });
         // Mode 2 answers with the value just set, while mode 3 still answers True.
         Assert.Equal("False", Part(_client.Capability(id, FeederEnabled, 2), "oneValue")["value"]);
         Assert.Equal("True", Part(_client.Capability(id, FeederEnabled, 3), "oneValue")["value"]);

         _client.Post("SetCapabilityValue", new { id, capabilityType = PixelType, itemType = 4, value = "1" });
         var enumeration = Part(_client.Capability(id, PixelType), "enumeration");
         // The order here is current index, default index, item type.
         Assert.Equal(new object[] { 1, 2, 4 }, new[] { enumeration["currentIndex"], enumeration["defaultIndex"], enumeration["itemType"] });
         Assert.Equal(new object[] { "0", "1", "2" }, ((IEnumerable)enumeration["values"]).Cast<object>());

         var array = Part(_client.Capability(id, SupportedCapabilities), "array");
         // 4376 is `XResolution` (0x1118) in decimal.
         Assert.Contains("4376", ((IEnumerable)array["values"]).Cast<object>());

         // `Send` instead of `Post`, because `Post` would fail the test on the HTTP 500 that a
         // value missing three margins gets.
         Reply missingMargin = _client.Send("SetCapabilityValue", new { id, capabilityType = Frames, itemType = 8, value = "{\"leftMargin\":\"1\"}" });
         Assert.Equal(HttpStatusCode.InternalServerError, missingMargin.Status);
      }

      [Fact]
      public void ASourceFailureIsReportedOnceByGetStatus()
      {
         string id = _client.Session();
         // 900 lies past the range maximum of 600 that ServiceTests reads. `Post` asserts that the
         // request still answers OK, so the failure is seen only through `GetStatus`.
         _client.Post("SetCapabilityValue", new { id, capabilityType = XResolution, itemType = 7, value = "900" });
         var error = Error(id);
         Assert.Equal(10, error["code"]);
         Assert.Contains("900", (string)error["message"]);
         // The second read no longer shows code 10, so the failure is reported only once.
         Assert.Equal(1, Error(id)["code"]);

         // A failing `GetCapability` answers with an empty body, and the error is left for
         // `GetStatus`.
         Reply unsupported = _client.Send("GetCapability", new { id, capabilityType = 0x1001, mode = 1 });
         Assert.Empty(unsupported.Body);
         Assert.Equal(13, Error(id)["code"]);
      }

      [Fact]
      public void BadPageNumbersAndSizesGiveNoBodyAndError13()
      {
         string id = _client.Scan("A");
         // Page number 0 gives the first (red) page, just as 1 does.
         using (Bitmap first = _client.Page(id, 0).Image)
            Assert.Equal(Color.Red.ToArgb(), first.GetPixel(20, 10).ToArgb());

         // Source A has three pages, so page 4 is out of range.
         Assert.Empty(_client.Page(id, 4).Body);
         Assert.Equal(-13, Error(id)["code"]);
         Assert.Empty(_client.Page(id, 1, -1, 0).Body);
         Assert.Equal(-13, Error(id)["code"]);

         // `DeletePage` with a page out of range still answers OK (`Post` asserts it). The error
         // is reported once, then code 1 follows, and no page is removed.
         _client.Post("DeletePage", new { id, pageNumber = 4 });
         Assert.Equal(-13, Error(id)["code"]);
         Assert.Equal(1, Error(id)["code"]);
         Assert.Equal(3, _client.Status(id)["pagesCount"]);
      }

      [Fact]
      public void RunKeepsToItsPageRange()
      {
         string id = _client.Scan("A");
         // Uses `Send` so that the text of a refused range can be read instead of failing the
         // test.
         Reply Run(string session, int firstPageNumber, int lastPageNumber)
         {
            return _client.Send("Run", new { id = session, firstPageNumber, lastPageNumber, commandName = "Resize", arguments = "{\"width\":10,\"height\":6}" });
         }
         // The first page comes after the last one.
         Assert.Contains("Invalid first page number", Run(id, 2, 1).Text);
         Assert.Contains("Invalid last page number", Run(id, 1, 4).Text);
         // A session with no pages has no valid range, even for 0 and -1, which select every page
         // in ServiceTests.
         Assert.Contains("Invalid first page number", Run(_client.Session(), 0, -1).Text);

         // Pages 2 through 3 are resized even with a last page of 0, and page 1 keeps its 40x20
         // size.
         Assert.Equal(HttpStatusCode.OK, Run(id, 2, 0).Status);
         var sizes = new List<Size>();
         for (int page = 1; page <= 3; page++)
            using (Bitmap image = _client.Page(id, page).Image)
               sizes.Add(image.Size);
         Assert.Equal(new[] { new Size(40, 20), new Size(10, 6), new Size(10, 6) }, sizes);

         // Previewing a page past the last one answers with an HTTP 500.
         Reply preview = _client.Preview(id, 4, "{\"width\":4,\"height\":3}");
         Assert.Equal(HttpStatusCode.InternalServerError, preview.Status);
      }
   }
}
