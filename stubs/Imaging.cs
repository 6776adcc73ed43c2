// Stand-in for the imaging toolkit that the library's `using` lines name (no registry serves it):
// the types and members that the library calls, doing the work through System.Drawing
// (Mono's, on libgdiplus).
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

namespace Leadtools
{
   /// <summary>
   /// File formats that pages are saved in. Unknown lets the service choose.
   /// </summary>
   public enum RasterImageFormat
   {
      Unknown = 0,
      Png,
      Jpeg,
      Bmp,
      Gif,
      Tif
   }

   public enum RasterPaintSizeMode
   {
      FitAlways
   }

   public enum RasterPaintAlignMode
   {
      Near
   }

   [Flags]
   public enum RasterSizeFlags
   {
      None = 0,
      Resample = 1,
      FavorBlack = 2
   }

   public struct LeadRect
   {
      public LeadRect(int x, int y, int width, int height)
      {
         X = x;
         Y = y;
         Width = width;
         Height = height;
      }

      public int X { get; }
      public int Y { get; }
      public int Width { get; }
      public int Height { get; }
   }

   /// <summary>
   /// One page image, held as a bitmap that keeps its resolution.
   /// </summary>
   public class RasterImage : IDisposable
   {
      internal RasterImage(Bitmap bitmap)
      {
         Bitmap = bitmap;
      }

      internal Bitmap Bitmap { get; private set; }

      public int ImageWidth => Bitmap.Width;
      public int ImageHeight => Bitmap.Height;
      public int BitsPerPixel => Image.GetPixelFormatSize(Bitmap.PixelFormat);

      public int XResolution
      {
         get { return (int)Math.Round(Bitmap.HorizontalResolution); }
         set { Bitmap.SetResolution(value, Bitmap.VerticalResolution); }
      }

      public int YResolution
      {
         get { return (int)Math.Round(Bitmap.VerticalResolution); }
         set { Bitmap.SetResolution(Bitmap.HorizontalResolution, value); }
      }

      /// <summary>
      /// FitAlways scales the image, up or down, to the largest size inside the destination that
      /// keeps its aspect ratio, placed at the destination's top left (Near).
      /// </summary>
      public static LeadRect CalculatePaintModeRectangle(int imageWidth, int imageHeight, LeadRect destination, RasterPaintSizeMode sizeMode, RasterPaintAlignMode horizontalAlign, RasterPaintAlignMode verticalAlign)
      {
         double scale = Math.Min((double)destination.Width / imageWidth, (double)destination.Height / imageHeight);
         return new LeadRect(destination.X, destination.Y, Math.Max(1, (int)Math.Round(imageWidth * scale)), Math.Max(1, (int)Math.Round(imageHeight * scale)));
      }

      internal void Replace(Bitmap bitmap)
      {
         Bitmap.Dispose();
         Bitmap = bitmap;
      }

      public void Dispose()
      {
         Bitmap.Dispose();
      }
   }
}

namespace Leadtools.Codecs
{
   /// <summary>
   /// Loads and saves page images. A load reads the file whole and keeps no handle on it.
   /// </summary>
   public class RasterCodecs : IDisposable
   {
      public RasterImage Load(string fileName)
      {
         return Load(fileName, 1);
      }

      /// <summary>
      /// pageNumber is 1-based; a multi-page file gives that page.
      /// </summary>
      public RasterImage Load(string fileName, int pageNumber)
      {
         var bitmap = new Bitmap(new MemoryStream(File.ReadAllBytes(fileName)));
         if (pageNumber > 1)
            bitmap.SelectActiveFrame(FrameDimension.Page, pageNumber - 1);
         return new RasterImage(bitmap);
      }

      public void Save(RasterImage image, string fileName, RasterImageFormat format, int bitsPerPixel)
      {
         using (var stream = File.Create(fileName))
            Save(image, stream, format, bitsPerPixel);
      }

      /// <summary>
      /// bitsPerPixel 24 or 32 converts the image to that depth; any other value keeps its own.
      /// </summary>
      public void Save(RasterImage image, Stream stream, RasterImageFormat format, int bitsPerPixel)
      {
         PixelFormat depth = bitsPerPixel == 24 ? PixelFormat.Format24bppRgb
            : bitsPerPixel == 32 ? PixelFormat.Format32bppArgb : image.Bitmap.PixelFormat;
         Bitmap bitmap = depth == image.Bitmap.PixelFormat ? image.Bitmap
            : Draw(image.Bitmap, image.ImageWidth, image.ImageHeight, depth, InterpolationMode.NearestNeighbor);
         try
         {
            if (format == RasterImageFormat.Png)
               SavePng(bitmap, stream);
            else
               bitmap.Save(stream, ToImageFormat(format));
         }
         finally
         {
            if (bitmap != image.Bitmap)
               bitmap.Dispose();
         }
      }

      /// <summary>
      /// libgdiplus writes no resolution into a PNG (though it reads one), so a pHYs chunk with
      /// the pixels per metre goes in after the signature and the IHDR chunk (33 bytes).
      /// </summary>
      static void SavePng(Bitmap bitmap, Stream stream)
      {
         byte[] png;
         using (var encoded = new MemoryStream())
         {
            bitmap.Save(encoded, ImageFormat.Png);
            png = encoded.ToArray();
         }
         var chunk = new byte[21];
         BigEndian(chunk, 0, 9);
         Encoding.ASCII.GetBytes("pHYs", 0, 4, chunk, 4);
         BigEndian(chunk, 8, (uint)Math.Round(bitmap.HorizontalResolution / 0.0254));
         BigEndian(chunk, 12, (uint)Math.Round(bitmap.VerticalResolution / 0.0254));
         chunk[16] = 1;
         BigEndian(chunk, 17, Crc32(chunk, 4, 13));
         stream.Write(png, 0, 33);
         stream.Write(chunk, 0, chunk.Length);
         stream.Write(png, 33, png.Length - 33);
      }

      static void BigEndian(byte[] bytes, int offset, uint value)
      {
         for (int i = 0; i < 4; i++)
            bytes[offset + i] = (byte)(value >> (24 - 8 * i));
      }

      /// <summary>
      /// The CRC-32 that PNG puts after each chunk's type and data.
      /// </summary>
      static uint Crc32(byte[] bytes, int offset, int count)
      {
         uint crc = 0xFFFFFFFF;
         for (int i = offset; i < offset + count; i++)
         {
            crc ^= bytes[i];
            for (int bit = 0; bit < 8; bit++)
               crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
         }
         return ~crc;
      }

      public static string GetMimeType(RasterImageFormat format)
      {
         switch (format)
         {
            case RasterImageFormat.Png: return "image/png";
            case RasterImageFormat.Jpeg: return "image/jpeg";
            case RasterImageFormat.Bmp: return "image/bmp";
            case RasterImageFormat.Gif: return "image/gif";
            case RasterImageFormat.Tif: return "image/tiff";
            default: return "application/octet-stream";
         }
      }

      static ImageFormat ToImageFormat(RasterImageFormat format)
      {
         switch (format)
         {
            case RasterImageFormat.Png: return ImageFormat.Png;
            case RasterImageFormat.Jpeg: return ImageFormat.Jpeg;
            case RasterImageFormat.Bmp: return ImageFormat.Bmp;
            case RasterImageFormat.Gif: return ImageFormat.Gif;
            case RasterImageFormat.Tif: return ImageFormat.Tiff;
            default: throw new ArgumentException("No file format for " + format, "format");
         }
      }

      /// <summary>
      /// A new bitmap of the given size and depth holding the source drawn over it whole, at the
      /// source's resolution.
      /// </summary>
      internal static Bitmap Draw(Bitmap source, int width, int height, PixelFormat depth, InterpolationMode interpolation)
      {
         var result = new Bitmap(width, height, depth);
         result.SetResolution(source.HorizontalResolution, source.VerticalResolution);
         using (var graphics = Graphics.FromImage(result))
         using (var edges = new ImageAttributes())
         {
            graphics.InterpolationMode = interpolation;
            graphics.PixelOffsetMode = PixelOffsetMode.Half;
            edges.SetWrapMode(WrapMode.TileFlipXY);
            graphics.DrawImage(source, new Rectangle(0, 0, width, height), 0, 0, source.Width, source.Height, GraphicsUnit.Pixel, edges);
         }
         return result;
      }

      public void Dispose()
      {
      }
   }
}

namespace Leadtools.ImageProcessing
{
   /// <summary>
   /// Resizes an image in place; Resample makes it smooth, otherwise pixels are repeated or
   /// dropped.
   /// </summary>
   public class SizeCommand
   {
      public SizeCommand(int width, int height, RasterSizeFlags flags)
      {
         Width = width;
         Height = height;
         Flags = flags;
      }

      public int Width { get; }
      public int Height { get; }
      public RasterSizeFlags Flags { get; }

      public void Run(RasterImage image)
      {
         var interpolation = (Flags & RasterSizeFlags.Resample) != 0 ? InterpolationMode.HighQualityBicubic : InterpolationMode.NearestNeighbor;
         image.Replace(Codecs.RasterCodecs.Draw(image.Bitmap, Width, Height, PixelFormat.Format32bppArgb, interpolation));
      }
   }
}
