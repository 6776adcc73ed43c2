/*
 * Helpers for the TWAIN web service. ResizeImage makes image pixels square and then shrinks the
 * image to fit a box. ConvertStringToCapabilityItemType reverses the string forms built by the
 * capability data contract, picking a Convert call by item type. The two registry methods add and
 * remove a URL scheme handler under HKEY_LOCAL_MACHINE\SOFTWARE\Classes\<name>.
 */
using System;
using System.Reflection;
using System.Web;
using System.Web.Script.Serialization;

using Leadtools;
using Leadtools.ImageProcessing;
using Leadtools.Codecs;
using Leadtools.Twain;
using Microsoft.Win32;

namespace Leadtools.Services.Twain
{
   public static class Utils
   {
      /// <summary>
      /// Works in two stages on the same image: first it evens out unequal horizontal and vertical
      /// DPI, then it fits the result inside width by height. For example, a 1000x500 image at
      /// 200x100 DPI is first stretched to 1000x1000 at 200x200 DPI.
      /// </summary>
      internal static void ResizeImage(RasterImage image, int width, int height)
      {
         int newWidth, newHeight;

         RasterSizeFlags sizeFlags = RasterSizeFlags.Resample;
         // Bilevel (1 bit per pixel) images get FavorBlack, so black pixels are favoured when
         // resampling.
         if (image.BitsPerPixel == 1)
         {
            sizeFlags |= RasterSizeFlags.FavorBlack;
         }

         // A zero resolution is skipped, which avoids dividing by it, and a difference of 2 DPI or
         // less counts as square.
         if (image.XResolution != 0 && image.YResolution != 0 
          && Math.Abs(image.XResolution - image.YResolution) > 2)
         {
            // Stretches the axis with the lower DPI, so no image detail is discarded.
            if (image.XResolution > image.YResolution)
            {
               newWidth = image.ImageWidth;
               newHeight = (int)((double)image.ImageHeight * image.XResolution / image.YResolution);
            }
            else
            {
               newHeight = image.ImageHeight;
               newWidth = (int)((double)image.ImageWidth * image.YResolution / image.XResolution);
            }

            SizeCommand command = new SizeCommand(newWidth, newHeight, sizeFlags);
            command.Run(image);

            // Both axes now take the larger DPI, which matches the stretched pixel counts.
            image.XResolution = Math.Max(image.XResolution, image.YResolution);
            image.YResolution = image.XResolution;
         }

         // Runs after the DPI fix so the fit test uses the corrected size. An image already inside
         // the box, where a zero dimension sets no bound, is never enlarged.
         if ((width == 0 || image.ImageWidth <= width) && (height == 0 || image.ImageHeight <= height))
         {
            return;
         }

         newWidth = width;
         newHeight = height;

         // When one bound is zero, it is derived from the other and the aspect ratio, rounded to
         // the nearest pixel. For example, a 2000x1000 image with width 500 and height 0 gives a
         // height of 1000*500/2000+0.5, which is 250.
         if (newHeight == 0)
         {
            newHeight = (int)((double)image.ImageHeight * newWidth / image.ImageWidth + 0.5);
         }
         else if (newWidth == 0)
         {
            newWidth = (int)((double)image.ImageWidth * newHeight / image.ImageHeight + 0.5);
         }

         // FitAlways gives the largest rectangle inside the box that keeps the aspect ratio, so
         // 2000x1000 into 800x800 becomes 800x400. Only the width and height are used, so the
         // alignment has no effect.
         LeadRect newRect = new LeadRect(0, 0, newWidth, newHeight);
         newRect = RasterImage.CalculatePaintModeRectangle(image.ImageWidth, image.ImageHeight, newRect, RasterPaintSizeMode.FitAlways, RasterPaintAlignMode.Near, RasterPaintAlignMode.Near);

         SizeCommand command2 = new SizeCommand(newRect.Width, newRect.Height, sizeFlags);
         command2.Run(image);

         // After a fitting resize, both resolutions are set to 96 whatever they were before.
         image.XResolution = 96;
         image.YResolution = 96;
      }

      /// <summary>
      /// Text types, Unknown and any unlisted type return the string unchanged. The Convert calls
      /// throw FormatException on malformed text and OverflowException when a value is out of
      /// range, such as "300" for Int8. A null string gives false or zero in the Bool and numeric
      /// cases.
      /// </summary>
      internal static object ConvertStringToCapabilityItemType(string value, TwainItemType itemType)
      {
         object convertedValue = null;
         switch (itemType)
         {
            case TwainItemType.Bool:
               convertedValue = Convert.ToBoolean(value);
               break;
            case TwainItemType.Fix32:
               // Fix32 is parsed as a double using the current culture, then narrowed to float.
               convertedValue = (float)Convert.ToDouble(value);
               break;
            case TwainItemType.Frame:
               TwainFrame frame = new TwainFrame();
               JavaScriptSerializer jss = new JavaScriptSerializer();
               // The text must be a JSON object with the keys leftMargin, topMargin, rightMargin
               // and bottomMargin; if any key is missing, the indexer throws KeyNotFoundException.
               var values = jss.Deserialize<System.Collections.Generic.Dictionary<string, string>>(value);

               frame.LeftMargin = (float)Convert.ToDouble(values["leftMargin"]);
               frame.TopMargin = (float)Convert.ToDouble(values["topMargin"]);
               frame.RightMargin = (float)Convert.ToDouble(values["rightMargin"]);
               frame.BottomMargin = (float)Convert.ToDouble(values["bottomMargin"]);

               convertedValue = frame;
               break;
            case TwainItemType.Handle:
               // Handle values are read as 64-bit integers.
               convertedValue = Convert.ToInt64(value);
               break;
            case TwainItemType.Int16:
               convertedValue = Convert.ToInt16(value);
               break;
            case TwainItemType.Int32:
               convertedValue = Convert.ToInt32(value);
               break;
            case TwainItemType.Int8:
               convertedValue = Convert.ToSByte(value);
               break;
            case TwainItemType.Str255:
            case TwainItemType.Str32:
            case TwainItemType.Str64:
            case TwainItemType.Str128:
            case TwainItemType.Str1024:
               convertedValue = value;
               break;
            case TwainItemType.UInt16:
               convertedValue = Convert.ToUInt16(value);
               break;
            case TwainItemType.UInt32:
               convertedValue = Convert.ToUInt32(value);
               break;
            case TwainItemType.UInt8:
               convertedValue = Convert.ToByte(value);
               break;
            case TwainItemType.Unknown:
               convertedValue = value;
               break;
            default:
               convertedValue = value;
               break;
         }
         return convertedValue;
      }

      /// <summary>
      /// Registers the application URL so the web server can start the web service.
      /// </summary>
      /// <param name="name">The name of the registry key to be created for the application.</param>
      public static void RegisterAppUrl(string name)
      {
         // This writes to HKEY_LOCAL_MACHINE, so it needs write access there. CreateSubKey opens
         // an existing key, so running it again overwrites the same values.
         string key = @"SOFTWARE\Classes\" + name;
         string myLocation = Assembly.GetEntryAssembly().Location;

         using (var subKey = Registry.LocalMachine.CreateSubKey(key))
         {
            // The default value names the scheme, and the empty "URL Protocol" value is what marks
            // the key as a URL handler.
            subKey.SetValue("", "URL:Run " + name);
            subKey.SetValue("URL Protocol", "");

            using (var defaultIcon = subKey.CreateSubKey("DefaultIcon"))
            {
               // Uses the icon at resource index 1 of the entry executable.
               defaultIcon.SetValue("", string.Format("\"{0}\",1", myLocation));
            }

            using (var shell = subKey.CreateSubKey("shell"))
            using (var open = shell.CreateSubKey("open"))
            using (var command = open.CreateSubKey("command"))
            {
               // The shell replaces %1 with the whole URL, so opening name:... starts the entry
               // executable with that URL as its quoted argument.
               command.SetValue("", string.Format("\"{0}\" \"%1\"", myLocation));
            }
         }
      }

      /// <summary>
      /// Unregisters the application URL so the web server cannot start the web service the application.
      /// </summary>
      /// <param name="name">The name of the registry key to be deleted.</param>
      public static void UnregisterAppUrl(string name)
      {
         string key = @"SOFTWARE\Classes\" + name;

         // Passing false for throwOnMissingSubKey makes this do nothing when the key is already
         // absent.
         Registry.LocalMachine.DeleteSubKeyTree(key, false);
      }

   }
}
