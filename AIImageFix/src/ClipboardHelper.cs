/*
 * Reads a clipboard image into an SKBitmap, trying sources from richest to plainest. The order is
 * the PNG stream, then System.Drawing bitmap objects, then the WPF clipboard image, and last the
 * Windows Forms clipboard. System.Drawing and Windows Forms are loaded at run time through
 * reflection, so neither needs a compile-time reference. Every step swallows its own errors and
 * yields null, so callers handle just one outcome: a null bitmap, meaning no usable image.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Imaging;
using SkiaSharp;

namespace AIImageFix;

public static class ClipboardHelper
{
    public static SKBitmap? GetImage()
    {
        try 
        {
            IDataObject data = Clipboard.GetDataObject();
            if (data == null) return null;

            // Passing true includes formats the data object can convert to, not only those stored
            // natively.
            string[] formats = data.GetFormats(true);
            if (formats == null || formats.Length == 0) return null;

            // Try "PNG" format first (often contains transparency)
            if (Array.IndexOf(formats, "PNG") >= 0)
            {
                // Only a MemoryStream payload is decoded; any other type moves on to the bitmap
                // formats.
                if (data.GetData("PNG") is MemoryStream pngStream)
                {
                    // Rewound because Skia decodes from the stream's current position.
                    pngStream.Position = 0;
                    var bmp = SKBitmap.Decode(pngStream);
                    if (bmp != null) return bmp;
                }
            }

            // Try bitmap formats directly
            if (Array.IndexOf(formats, "System.Drawing.Bitmap") >= 0)
            {
                var bmpObj = data.GetData("System.Drawing.Bitmap");
                if (bmpObj != null && BitmapToSKBitmap(bmpObj) is SKBitmap bmp) return bmp;
            }

            if (Array.IndexOf(formats, DataFormats.Bitmap) >= 0)
            {
                // WPF hands this format over as a BitmapSource, which has no System.Drawing Save;
                // that null falls through to Clipboard.GetImage below.
                var bmpObj = data.GetData(DataFormats.Bitmap);
                if (bmpObj != null && BitmapToSKBitmap(bmpObj) is SKBitmap bmp) return bmp;
            }

            // Fallback to default clipboard image source, retrying because the clipboard can be locked by other apps
            BitmapSource? src = null;
            // Makes at most five attempts. The 10 ms pause follows only an attempt that throws,
            // while a null result retries at once, so the loop sleeps no more than 50 ms.
            for (int i = 0; i < 5; i++) 
            {
                try 
                {
                    src = Clipboard.GetImage();
                    if (src != null) break;
                }
                catch { System.Threading.Thread.Sleep(10); }
            }

            if (src == null) return GetWinFormsImage();

            var converted = BitmapSourceToSKBitmap(src);
            // If re-encoding fails, the Windows Forms clipboard gets one last try.
            return converted ?? GetWinFormsImage();
        }
        catch 
        {
            return null;
        }
    }

    private static SKBitmap? GetWinFormsImage()
    {
        try
        {
            // Loading by full name needs no compile-time reference. A missing assembly throws into
            // the catch and yields null.
            var wfAssembly = Assembly.Load("System.Windows.Forms, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
            var clipboardType = wfAssembly?.GetType("System.Windows.Forms.Clipboard");
            if (clipboardType == null) return null;

            var containsImageMethod = clipboardType.GetMethod("ContainsImage", BindingFlags.Public | BindingFlags.Static);
            // GetImage runs only when the result is a boxed true; a missing method or false skips
            // it.
            if (containsImageMethod != null && containsImageMethod.Invoke(null, null) is bool hasImage && hasImage)
            {
                var getImageMethod = clipboardType.GetMethod("GetImage", BindingFlags.Public | BindingFlags.Static);
                if (getImageMethod != null)
                {
                    var image = getImageMethod.Invoke(null, null);
                    if (image != null)
                        return BitmapToSKBitmap(image);
                }
            }
        }
        catch 
        {
            // Windows Forms is optional, ignore if missing
        }
        return null;
    }

    /// <summary>
    /// Converts a System.Drawing image of unknown type. It calls the image's Save(Stream,
    /// ImageFormat) through reflection with the PNG format, then decodes the written bytes with
    /// Skia.
    /// </summary>
    private static SKBitmap? BitmapToSKBitmap(object bmpObj)
    {
        try
        {
            using var ms = new MemoryStream();
            
            Assembly drawingAsm;
            // The versioned name is tried first. An IOException, which covers a file that cannot
            // be found or loaded, falls back to loading by simple name.
            try { drawingAsm = Assembly.Load("System.Drawing.Common, Version=9.0.0.0, Culture=neutral, PublicKeyToken=cc7b13ffcd2ddd51"); }
            catch (IOException) { drawingAsm = Assembly.Load("System.Drawing.Common"); }
            var imageFormatType = drawingAsm?.GetType("System.Drawing.Imaging.ImageFormat");
            if (imageFormatType == null) return null;

            var pngFormat = imageFormatType.GetProperty("Png", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
            
            // Bitmap.Save(Stream, ImageFormat)
            var saveMethod = bmpObj.GetType().GetMethod("Save", new[] { typeof(Stream), imageFormatType });
            // Null-conditional: an object without that Save overload writes nothing, leaving an
            // empty stream for the decode below.
            saveMethod?.Invoke(bmpObj, new object[] { ms, pngFormat! });
            
            // Rewinds past the bytes just written so decoding starts at the PNG header.
            ms.Position = 0;
            return SKBitmap.Decode(ms);
        }
        catch 
        {
            return null;
        }
    }

    /// <summary>
    /// Bridges WPF to Skia by encoding the source as a single-frame PNG in memory and decoding
    /// those bytes; any encode or decode failure returns null.
    /// </summary>
    private static SKBitmap? BitmapSourceToSKBitmap(BitmapSource src)
    {
        try
        {
            using var ms = new System.IO.MemoryStream();
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(src));
            encoder.Save(ms);
            ms.Seek(0, System.IO.SeekOrigin.Begin);
            return SKBitmap.Decode(ms);
        }
        catch 
        {
            return null;
        }
    }
}
