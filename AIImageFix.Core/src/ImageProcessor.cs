/*
 * Edits SkiaSharp bitmaps in two ways. Geometric, filter and colour-matrix operations draw the
 * source onto a fresh canvas. Sharpening, distortion, auto colour, modulation, contrast, denoise
 * and text go through Magick.NET: SKBitmapToMagickImage builds a MagickImage, one operation runs,
 * and MagickImageToSKBitmap converts the result back to premultiplied Rgba8888. The brush helpers
 * work as a set: PaintMask draws dabs into a mask in place, FeatherMask softens it, and ApplyMask
 * or CompositeWithMask use its alpha to limit an edit. GetHistogram reads pixel memory directly to
 * count luminance levels.
 */
using System;
using System.Linq;
using ImageMagick;
using ImageMagick.Drawing;
using SkiaSharp;

namespace AIImageFix.Core
{
    public class ImageProcessor
    {
        /// <summary>
        /// Draws the whole original shifted by minus the region's top-left corner, so that corner
        /// lands at (0,0) and everything outside the new bitmap is clipped. For example, region
        /// (10,20)-(110,70) yields a 100x50 bitmap holding source columns 10 to 109 and rows 20 to
        /// 69. The new bitmap uses SkiaSharp's default colour type, not the original's.
        /// </summary>
        public static SKBitmap Crop(SKBitmap original, SKRectI region)
        {
            DiagnosticsManager.Log($"ImageProcessor.Crop: region={region}", "INFO");
            SKBitmap cropped = new SKBitmap(region.Width, region.Height);
            using (SKCanvas canvas = new SKCanvas(cropped))
            {
                canvas.DrawBitmap(original, -region.Left, -region.Top);
                return cropped;
            }
        }

        public static SKBitmap Rotate(SKBitmap original, float degrees, SKColor? backgroundColor = null)
        {
            DiagnosticsManager.Log($"ImageProcessor.Rotate: degrees={degrees}", "INFO");
            // The output is the axis-aligned bounding box of the rotated rectangle, using absolute
            // sin and cos so any angle gives positive sizes. For a 100x100 image at 45 degrees,
            // both factors are about 0.7071, so each side becomes ceil(141.42) = 142.
            var radians = Math.PI * degrees / 180.0;
            var sin = (float)Math.Abs(Math.Sin(radians));
            var cos = (float)Math.Abs(Math.Cos(radians));
            int newWidth = (int)Math.Ceiling(original.Width * cos + original.Height * sin);
            int newHeight = (int)Math.Ceiling(original.Width * sin + original.Height * cos);

            SKBitmap rotated = new SKBitmap(new SKImageInfo(newWidth, newHeight, original.ColorType, original.AlphaType));
            using (SKCanvas canvas = new SKCanvas(rotated))
            {
                // Corners of the bounding box not covered by the rotated image keep this fill,
                // white unless a colour is passed.
                canvas.Clear(backgroundColor ?? SKColors.White);
                // The transforms apply in reverse order to each drawn point: shift the source
                // centre to the origin, rotate about it, then move it to the centre of the new
                // bitmap. This keeps the rotated image centred in the larger canvas.
                canvas.Translate(newWidth / 2f, newHeight / 2f);
                canvas.RotateDegrees(degrees);
                canvas.Translate(-original.Width / 2f, -original.Height / 2f);
                using (var paint = new SKPaint { IsAntialias = true })
                {
                    canvas.DrawBitmap(original, 0, 0, paint);
                    return rotated;
                }
            }
        }

        /// <summary>
        /// Keeps the original's size and format; the scale pivots on the centre line, so a pixel at
        /// x is drawn at Width - x (or y at Height - y for a vertical flip).
        /// </summary>
        public static SKBitmap Flip(SKBitmap original, bool horizontal)
        {
            DiagnosticsManager.Log($"ImageProcessor.Flip: horizontal={horizontal}", "INFO");
            SKBitmap flipped = new SKBitmap(original.Info);
            using (SKCanvas canvas = new SKCanvas(flipped))
            {
                if (horizontal)
                    canvas.Scale(-1, 1, original.Width / 2f, 0);
                else
                    canvas.Scale(1, -1, 0, original.Height / 2f);

                canvas.DrawBitmap(original, 0, 0);
                return flipped;
            }
        }


        /// <summary>
        /// Width and height are used as given, so the aspect ratio is not preserved. The sampling
        /// options control the filter, and the colour and alpha types of the original are kept.
        /// </summary>
        public static SKBitmap Resize(SKBitmap original, int width, int height, SKSamplingOptions sampling)
        {
            DiagnosticsManager.Log($"ImageProcessor.Resize: {original.Width}x{original.Height} -> {width}x{height}", "INFO");
            SKBitmap resized = new SKBitmap(width, height, original.ColorType, original.AlphaType);
            original.ScalePixels(resized, sampling);
            return resized;
        }

        /// <summary>
        /// Places the original with its top-left at the offset on a width x height canvas filled
        /// with backgroundColor. Negative offsets or a smaller canvas crop the image. For example,
        /// a 100x100 image at (50,25) on 200x150 is centred. The output is always Rgba8888
        /// premultiplied.
        /// </summary>
        public static SKBitmap ChangeCanvasSize(SKBitmap original, int width, int height, int xOffset, int yOffset, SKColor backgroundColor)
        {
            DiagnosticsManager.Log($"ImageProcessor.ChangeCanvasSize: {width}x{height}, offset=({xOffset},{yOffset})", "INFO");
            SKBitmap resized = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
            using (SKCanvas canvas = new SKCanvas(resized))
            {
                canvas.Clear(backgroundColor);
                canvas.DrawBitmap(original, xOffset, yOffset);
                return resized;
            }
        }
        public static SKBitmap Sharpen(SKBitmap original, SharpenMethod method, float strength, double radius, double sigma, double threshold)
        {
            DiagnosticsManager.Log($"ImageProcessor.Sharpen: method={method}, strength={strength}, r={radius}, s={sigma}, t={threshold}", "INFO");
            using (var magickImage = SKBitmapToMagickImage(original))
            {
                // Only UnsharpMask uses strength and threshold. All three methods touch only the
                // RGB channels, so alpha is left as it was. Any other enum value skips the switch
                // and returns an unchanged round-tripped copy.
                switch (method)
                {
                    case SharpenMethod.Standard:
                        magickImage.Sharpen(radius, sigma, Channels.RGB);
                        break;
                    case SharpenMethod.Adaptive:
                        magickImage.AdaptiveSharpen(radius, sigma, Channels.RGB);
                        break;
                    case SharpenMethod.UnsharpMask:
                        magickImage.UnsharpMask(radius, sigma, strength, threshold, Channels.RGB);
                        break;
                }
                return MagickImageToSKBitmap(magickImage);
            }
        }

        public static SKBitmap DistortPerspective(SKBitmap original, SKPoint[] points)
        {
            // With a null array or anything but four points, the input bitmap itself is returned
            // rather than a copy.
            if (points == null || points.Length != 4) return original;
            DiagnosticsManager.Log("ImageProcessor.DistortPerspective", "INFO");
            
            // The target rectangle takes its size from the bounding box of the four points. For
            // points (10,10), (110,20), (105,90) and (5,80), it is 105 wide and 80 high.
            double minX = points.Min(p => p.X);
            double maxX = points.Max(p => p.X);
            double minY = points.Min(p => p.Y);
            double maxY = points.Max(p => p.Y);
            double width = maxX - minX;
            double height = maxY - minY;

            // Perspective arguments are source/destination pairs. The points map in order to the
            // target's top-left, top-right, bottom-right and bottom-left corners, so callers must
            // supply them in that order.
            double[] arguments = {
                points[0].X, points[0].Y, 0, 0,
                points[1].X, points[1].Y, width, 0,
                points[2].X, points[2].Y, width, height,
                points[3].X, points[3].Y, 0, height
            };

            using (var magickImage = SKBitmapToMagickImage(original))
            {
                // Areas that sample outside the source become transparent rather than repeating
                // edge pixels.
                magickImage.VirtualPixelMethod = VirtualPixelMethod.Transparent;
                var settings = new DistortSettings(DistortMethod.Perspective);
                // Bestfit sizes the output to hold the whole distorted result instead of keeping
                // the original canvas size.
                settings.Bestfit = true;
                magickImage.Distort(settings, arguments);
                return MagickImageToSKBitmap(magickImage);
            }
        }
        
        public static SKBitmap DistortLens(SKBitmap original, double amount)
        {
            DiagnosticsManager.Log($"ImageProcessor.DistortLens: amount={amount}", "INFO");
            using (var magickImage = SKBitmapToMagickImage(original))
            {
                magickImage.VirtualPixelMethod = VirtualPixelMethod.Transparent;
                double a = 0.0; // Cubic
                double b = amount;
                double c = 0.0; // Linear
                // Barrel coefficients are chosen so a+b+c+d = 1, which keeps the pixel at the
                // normalised radius in place while amount bends the rest. For example, amount 0.2
                // gives coefficients 0, 0.2, 0 and 0.8.
                double d = 1.0 - a - b - c; // Constant (Scale)
                double[] arguments = { a, b, c, d };
                magickImage.Distort(DistortMethod.Barrel, arguments);
                return MagickImageToSKBitmap(magickImage);
            }
        }

        public static SKBitmap AutoColour(SKBitmap original, AutoColourMethod method)
        {
            DiagnosticsManager.Log($"ImageProcessor.AutoColour: method={method}", "INFO");
            using (var magickImage = SKBitmapToMagickImage(original))
            {
                // Only AutoLevel is limited to RGB; the other methods use Magick's default
                // channels. An unknown value returns an unchanged copy.
                switch (method)
                {
                    case AutoColourMethod.AutoGamma: magickImage.AutoGamma(); break;
                    case AutoColourMethod.AutoLevel: magickImage.AutoLevel(Channels.RGB); break;
                    case AutoColourMethod.Normalize: magickImage.Normalize(); break;
                    case AutoColourMethod.WhiteBalance: magickImage.WhiteBalance(); break;
                }
                return MagickImageToSKBitmap(magickImage);
            }
        }

        public static SKBitmap Modulate(SKBitmap original, float brightness, float saturation, float hue)
        {
            DiagnosticsManager.Log($"ImageProcessor.Modulate: B={brightness}, S={saturation}, H={hue}", "INFO");
            using (var magickImage = SKBitmapToMagickImage(original))
            {
                // Each value is a Magick percentage, where 100 leaves that property unchanged; for
                // example, brightness 120 brightens by a fifth.
                magickImage.Modulate(new Percentage(brightness), new Percentage(saturation), new Percentage(hue));
                return MagickImageToSKBitmap(magickImage);
            }
        }

        public static SKBitmap Contrast(SKBitmap original, double amount, double midpoint)
        {
            DiagnosticsManager.Log($"ImageProcessor.Contrast: amount={amount}, midpoint={midpoint}", "INFO");
            using (var magickImage = SKBitmapToMagickImage(original))
            {
                // The midpoint is a percentage of the intensity range around which the sigmoidal
                // curve is centred.
                magickImage.SigmoidalContrast(amount, new Percentage(midpoint));
                return MagickImageToSKBitmap(magickImage);
            }
        }

        public static SKBitmap Denoise(SKBitmap original, double threshold, double softness)
        {
            DiagnosticsManager.Log($"ImageProcessor.Denoise: threshold={threshold}, softness={softness}", "INFO");
            using (var magickImage = SKBitmapToMagickImage(original))
            {
                // The threshold is passed as a percentage of the quantum range; softness is passed
                // through as given.
                magickImage.WaveletDenoise(new Percentage(threshold), softness);
                return MagickImageToSKBitmap(magickImage);
            }
        }

        /// <summary>
        /// Draws the text onto a transparent overlay the size of the image, not onto the image
        /// itself. The optional shadow is composited onto the image first and the overlay second,
        /// so the shadow always sits under the text. The same font, colour, gravity and spacing
        /// settings go on the drawables, the image and the overlay, so all of them agree.
        /// </summary>
        public static SKBitmap Annotate(SKBitmap original, string text, Gravity gravity, int xOffset, int yOffset, string font, double pointSize, string family, TextAlignment alignment, double kerning, double interlineSpacing, double interwordSpacing, SKColor fillColor, SKColor strokeColor, double strokeWidth, SKColor underColor, double rotation, double skewX, double skewY, double wrapWidth, bool dropShadowEnabled = false, int shadowSize = 5, double shadowBlur = 3, double shadowTransparency = 50, SKColor shadowColor = default)
        {
            DiagnosticsManager.Log($"ImageProcessor.Annotate: text='{text}', gravity={gravity}", "INFO");
            using (var magickImage = SKBitmapToMagickImage(original))
            {
                // SKColor byte channels map directly to MagickColor RGBA. A shadowColor left at
                // default is transparent black.
                var magickFillColor = MagickColor.FromRgba(fillColor.Red, fillColor.Green, fillColor.Blue, fillColor.Alpha);
                var magickStrokeColor = MagickColor.FromRgba(strokeColor.Red, strokeColor.Green, strokeColor.Blue, strokeColor.Alpha);
                var magickUnderColor = MagickColor.FromRgba(underColor.Red, underColor.Green, underColor.Blue, underColor.Alpha);
                var magickShadowColor = MagickColor.FromRgba(shadowColor.Red, shadowColor.Green, shadowColor.Blue, shadowColor.Alpha);
                
                // Use settings for font instead of direct assignment to drawables in a way that doesn't throw
                if (!string.IsNullOrEmpty(font))
                    magickImage.Settings.Font = font;

                magickImage.Settings.FillColor = magickFillColor;
                magickImage.Settings.StrokeColor = magickStrokeColor;
                magickImage.Settings.StrokeWidth = strokeWidth;
                magickImage.Settings.TextUnderColor = magickUnderColor;
                
                // For center alignment, we WANT the text to be anchored to the center of the page initially
                // so we ignore the gravity selection for anchoring, but still respect it for offsets maybe.
                Gravity textGravity = (alignment == TextAlignment.Center) ? Gravity.Center : gravity;
                
                string processedText = text;
                // Wrapping uses WrapText's character-count estimate, not measured glyph widths, so
                // wrapped lines can still run past wrapWidth for wide fonts.
                if (wrapWidth > 0)
                {
                    processedText = WrapText(magickImage, text, wrapWidth, font, pointSize);
                }

                var drawables = new Drawables()
                    .Gravity(textGravity)
                    .FillColor(magickFillColor)
                    .StrokeColor(magickStrokeColor)
                    .StrokeWidth(strokeWidth)
                    .FontPointSize(pointSize)
                    .TextAlignment(alignment)
                    .TextKerning(kerning)
                    .TextInterlineSpacing(interlineSpacing)
                    .TextInterwordSpacing(interwordSpacing)
                    .Rotation(rotation)
                    .SkewX(skewX)
                    .SkewY(skewY);
                
                // An explicit font takes precedence over the family name; with neither, Magick's
                // default font is used.
                if (!string.IsNullOrEmpty(font))
                    drawables.Font(font, FontStyleType.Normal, FontWeight.Normal, FontStretch.Normal);
                else if (!string.IsNullOrEmpty(family))
                    drawables.Font(family, FontStyleType.Normal, FontWeight.Normal, FontStretch.Normal);
                
                // The under-colour box is only added to the drawables when the colour is not fully
                // transparent.
                if (underColor.Alpha != 0) // If not transparent
                    drawables.TextUnderColor(magickUnderColor);

                // Set settings for measurement to match drawing
                magickImage.Settings.TextGravity = textGravity;
                magickImage.Settings.TextInterlineSpacing = interlineSpacing;
                magickImage.Settings.TextInterwordSpacing = interwordSpacing;
                magickImage.Settings.TextKerning = kerning;
                
                // Normalises every line ending to a newline and trims each line, so stray spaces
                // don't shift aligned or centred lines. For example, "  Hi \r\nthere" becomes
                // "Hi\nthere".
                string[] lines = processedText.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                string drawText = string.Join("\n", lines.Select(l => l.Trim()));
                
                // The offsets are measured from the anchor chosen by textGravity.
                drawables.Text(xOffset, yOffset, drawText);
                
                // Create an overlay image for the text and shadow
                using (var textImage = new MagickImage(MagickColors.Transparent, magickImage.Width, magickImage.Height))
                {
                    if (!string.IsNullOrEmpty(font))
                        textImage.Settings.Font = font;
                    textImage.Settings.FillColor = magickFillColor;
                    textImage.Settings.StrokeColor = magickStrokeColor;
                    textImage.Settings.StrokeWidth = strokeWidth;
                    textImage.Settings.TextUnderColor = magickUnderColor;
                    textImage.Settings.TextGravity = textGravity;
                    textImage.Settings.TextInterlineSpacing = interlineSpacing;
                    textImage.Settings.TextInterwordSpacing = interwordSpacing;
                    textImage.Settings.TextKerning = kerning;
                    // Renders onto the overlay, so the shadow can be built from the text alone.
                    drawables.Draw(textImage);

                    if (dropShadowEnabled)
                    {
                        using (var shadowClone = textImage.Clone())
                        {
                            // Shadow yields a blurred silhouette of the overlay offset by
                            // shadowSize in both axes and records that position in its page
                            // geometry, which the composite below uses to place it.
                            shadowClone.Shadow(shadowSize, shadowSize, shadowBlur, new Percentage(shadowTransparency), magickShadowColor);
                            // Composite shadow onto main image first
                            magickImage.Composite(shadowClone, shadowClone.Page.X, shadowClone.Page.Y, CompositeOperator.SrcOver);
                        }
                    }

                    // Composite text onto main image
                    magickImage.Composite(textImage, 0, 0, CompositeOperator.SrcOver);
                    return MagickImageToSKBitmap(magickImage);
                }
            }
        }

        /// <summary>
        /// Greedy word wrap that estimates each line's width as its character count times 0.6 times
        /// pointSize. At pointSize 20 (12 per character) and wrapWidth 100, "hello big world"
        /// becomes "hello\nbig\nworld", because "hello big" would be 108. A break happens only when
        /// the current line is non-empty, so a single over-long word stays on its own line.
        /// </summary>
        private static string WrapText(MagickImage image, string text, double wrapWidth, string font, double pointSize)
        {
            if (string.IsNullOrEmpty(text)) return text;
            
            var sb = new System.Text.StringBuilder();
            // Explicit line breaks are kept as separate paragraphs, and an empty paragraph yields
            // an empty line. Splitting words on spaces with empty entries removed collapses runs
            // of spaces to one.
            var paragraphs = text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            
            foreach (var paragraph in paragraphs)
            {
                var words = paragraph.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                var currentLine = new System.Text.StringBuilder();
                
                foreach (var word in words)
                {
                    string testLine = currentLine.Length == 0 ? word : currentLine + " " + word;
                    
                    // Estimate: avg char width = 0.6 * pointSize
                    double estimatedTextWidth = testLine.Length * (pointSize * 0.6);
                    
                    if (currentLine.Length > 0 && estimatedTextWidth > wrapWidth)
                    {
                        sb.Append(currentLine.ToString().Trim());
                        sb.Append('\n');
                        currentLine.Clear();
                        currentLine.Append(word);
                    }
                    else
                    {
                        if (currentLine.Length > 0) currentLine.Append(' ');
                        currentLine.Append(word);
                    }
                }
                sb.Append(currentLine.ToString().Trim());
                sb.Append('\n');
            }
            
            string result = sb.ToString();
            // Every paragraph appends a newline, so only the final one is removed.
            if (result.EndsWith("\n")) result = result.Substring(0, result.Length - 1);
            return result;
        }

        public static unsafe MagickImage SKBitmapToMagickImage(SKBitmap bitmap)
        {
            // Magick.NET reads raw RGBA with straight alpha, so anything else is converted to Rgba8888 Unpremul first.
            SKBitmap source = bitmap;
            bool conversionNeeded = false;
            // ScalePixels at the same size is used just to convert colour and alpha type.
            if (bitmap.ColorType != SKColorType.Rgba8888 || bitmap.AlphaType != SKAlphaType.Unpremul)
            {
                // Convert to Rgba8888 Unpremul for Magick
                source = new SKBitmap(bitmap.Width, bitmap.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
                bitmap.ScalePixels(source, SKSamplingOptions.Default);
                conversionNeeded = true;
            }

            MagickImage? image = null;
            var settings = new MagickReadSettings
            {
                Format = MagickFormat.Rgba,
                Width = (uint)source.Width,
                Height = (uint)source.Height,
                Depth = 8 // SKBitmap pixels are always 8-bit per channel in our usage
            };

            int rowBytes = source.Width * 4;
            // When rows have no padding, Magick reads the bitmap's pixel memory directly through a
            // span, with no managed copy.
            if (source.RowBytes == rowBytes)
            {
                byte* ptr = (byte*)source.GetPixels().ToPointer();
                int totalBytes = source.RowBytes * source.Height;
                image = new MagickImage(new System.ReadOnlySpan<byte>(ptr, totalBytes), settings);
            }
            else
            {
                // RowBytes padding exists, we need to pack it
                byte[] packedData = new byte[rowBytes * source.Height];
                byte* ptr = (byte*)source.GetPixels().ToPointer();
                
                fixed (byte* dest = packedData)
                {
                    for (int y = 0; y < source.Height; y++)
                    {
                        System.Buffer.MemoryCopy(ptr + (y * source.RowBytes), dest + (y * rowBytes), rowBytes, rowBytes);
                    }
                }
                image = new MagickImage(packedData, settings);
            }

            // The temporary converted bitmap is released only after the MagickImage has read its
            // bytes; a caller's own bitmap is never disposed.
            if (conversionNeeded)
            {
                source.Dispose();
            }

            return image ?? throw new InvalidOperationException("Failed to create MagickImage.");
        }

        public static unsafe SKBitmap MagickImageToSKBitmap(MagickImage image)
        {
            // Sets the depth on the caller's image itself, so ToByteArray yields one byte per
            // channel, Width*Height*4 bytes in total.
            image.Depth = 8; // Ensure 8-bit per channel
            // Magick's RGBA bytes have straight alpha, so they go into an Unpremul staging bitmap
            // first. The staging bitmap is disposed on exit, and only the converted result is
            // returned.
            using (var skBitmap = new SKBitmap((int)image.Width, (int)image.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul))
            {
                using (var pixels = image.GetPixels())
                {
                    var bytes = pixels.ToByteArray(PixelMapping.RGBA);
                    if (bytes != null)
                    {
                        int expectedRowBytes = (int)image.Width * 4;
                        // Copies the whole buffer at once when rows are unpadded; otherwise each
                        // source row is copied to its padded position.
                        if (skBitmap.RowBytes == expectedRowBytes)
                        {
                            System.Runtime.InteropServices.Marshal.Copy(bytes, 0, skBitmap.GetPixels(), bytes.Length);
                        }
                        else
                        {
                            byte* ptr = (byte*)skBitmap.GetPixels().ToPointer();
                            for (int y = 0; y < skBitmap.Height; y++)
                            {
                                System.Runtime.InteropServices.Marshal.Copy(bytes, y * expectedRowBytes, (IntPtr)(ptr + y * skBitmap.RowBytes), expectedRowBytes);
                            }
                        }
                    }
                }
                
                // ScalePixels at the same size premultiplies into the Rgba8888 Premul layout used
                // by the canvas-based methods.
                SKBitmap result = new SKBitmap((int)image.Width, (int)image.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
                skBitmap.ScalePixels(result, SKSamplingOptions.Default);
                return result;
            }
        }

        public static SKBitmap Blur(SKBitmap original, float sigma)
        {
            DiagnosticsManager.Log($"ImageProcessor.Blur: sigma={sigma}", "INFO");
            SKBitmap blurred = new SKBitmap(original.Info);
            using (SKCanvas canvas = new SKCanvas(blurred))
            using (var paint = new SKPaint())
            {
                canvas.Clear(SKColors.Transparent);
                // Clamp extends edge pixels into the blur, so borders don't fade towards
                // transparent. The same sigma is used on both axes, and the output keeps the
                // original's size and format.
                paint.ImageFilter = SKImageFilter.CreateBlur(sigma, sigma, SKShaderTileMode.Clamp);
                canvas.DrawBitmap(original, 0, 0, paint);
                return blurred;
            }
        }

        public static SKBitmap AdjustBrightness(SKBitmap original, float brightness)
        {
            DiagnosticsManager.Log($"ImageProcessor.AdjustBrightness: brightness={brightness}", "INFO");
            // Simple brightness: add an offset to RGB
            SKBitmap adjusted = new SKBitmap(original.Info);
            using (SKCanvas canvas = new SKCanvas(adjusted))
            using (var paint = new SKPaint())
            {
                canvas.Clear(SKColors.Transparent);
                // In a 4x5 colour matrix, the fifth column is added to each output channel. The
                // value is added to R, G and B, while the alpha row is identity, so transparency
                // is unchanged and results are clamped.
                float[] matrix = {
                    1, 0, 0, 0, brightness,
                    0, 1, 0, 0, brightness,
                    0, 0, 1, 0, brightness,
                    0, 0, 0, 1, 0
                };
                paint.ColorFilter = SKColorFilter.CreateColorMatrix(matrix);
                canvas.DrawBitmap(original, 0, 0, paint);
                return adjusted;
            }
        }

        public static SKBitmap ColourCorrect(SKBitmap original, float rScale, float gScale, float bScale)
        {
            SKBitmap adjusted = new SKBitmap(original.Info);
            using (SKCanvas canvas = new SKCanvas(adjusted))
            using (var paint = new SKPaint())
            {
                canvas.Clear(SKColors.Transparent);
                // Multiplies each colour channel by its scale and keeps alpha. For example, rScale
                // 1.1 turns red 200 into 220, and 240 clamps at 255.
                float[] matrix = {
                    rScale, 0, 0, 0, 0,
                    0, gScale, 0, 0, 0,
                    0, 0, bScale, 0, 0,
                    0, 0, 0, 1, 0
                };
                paint.ColorFilter = SKColorFilter.CreateColorMatrix(matrix);
                canvas.DrawBitmap(original, 0, 0, paint);
                return adjusted;
            }
        }

        /// <summary>
        /// Draws into the given mask rather than returning a new one. Opacity becomes the dab's
        /// alpha, so 0.5 gives 127 after the byte cast truncates. Dabs blend source-over, so
        /// overlapping strokes build up towards full alpha.
        /// </summary>
        public static void PaintMask(SKBitmap mask, SKPoint point, float radius, float opacity)
        {
            using (SKCanvas canvas = new SKCanvas(mask))
            using (var paint = new SKPaint
            {
                Color = new SKColor(255, 255, 255, (byte)(255 * opacity)),
                IsAntialias = true,
                Style = SKPaintStyle.Fill
            })
            {
                canvas.DrawCircle(point, radius, paint);
            }
        }

        public static SKBitmap ApplyMask(SKBitmap original, SKBitmap mask)
        {
            DiagnosticsManager.Log("ImageProcessor.ApplyMask", "INFO");
            SKBitmap result = new SKBitmap(new SKImageInfo(original.Width, original.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
            using (SKCanvas canvas = new SKCanvas(result))
            {
                canvas.Clear(SKColors.Transparent);
                using (var paint = new SKPaint())
                {
                    canvas.DrawBitmap(original, 0, 0, paint);
                    // DstIn keeps the already drawn original scaled by the mask's alpha; the
                    // mask's colour is ignored, so zero-alpha areas become transparent.
                    paint.BlendMode = SKBlendMode.DstIn;
                    canvas.DrawBitmap(mask, 0, 0, paint);
                    return result;
                }
            }
        }

        public static SKBitmap CompositeWithMask(SKBitmap original, SKBitmap processed, SKBitmap mask)
        {
            DiagnosticsManager.Log("ImageProcessor.CompositeWithMask", "INFO");
            SKBitmap result = new SKBitmap(new SKImageInfo(original.Width, original.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
            using (SKCanvas canvas = new SKCanvas(result))
            {
                canvas.Clear(SKColors.Transparent);
                using (var paint = new SKPaint())
                {
                    // 1. Draw original image (as fallback for unpainted areas)
                    canvas.DrawBitmap(original, 0, 0);

                    // 2. Draw processed image masked by the brush mask
                    using (var imgProcessed = SKImage.FromBitmap(processed))
                    using (var imgMask = SKImage.FromBitmap(mask))
                    using (var shaderProcessed = imgProcessed.ToShader())
                    using (var shaderMask = imgMask.ToShader())
                    using (var shaderComposed = SKShader.CreateCompose(shaderProcessed, shaderMask, SKBlendMode.DstIn))
                    {
                        paint.Shader = shaderComposed;
                        canvas.DrawRect(0, 0, original.Width, original.Height, paint);
                    }
                    return result;
                }
            }
        }

        /// <summary>
        /// Blurs the mask onto a transparent bitmap of the same size and format, so hard brush
        /// edges become gradual alpha ramps about feather wide.
        /// </summary>
        public static SKBitmap FeatherMask(SKBitmap mask, float feather)
        {
            DiagnosticsManager.Log($"ImageProcessor.FeatherMask: feather={feather}", "INFO");
            SKBitmap feathered = new SKBitmap(mask.Info);
            using (SKCanvas canvas = new SKCanvas(feathered))
            {
                canvas.Clear(SKColors.Transparent);
                using (var paint = new SKPaint { ImageFilter = SKImageFilter.CreateBlur(feather, feather) })
                {
                    canvas.DrawBitmap(mask, 0, 0, paint);
                    return feathered;
                }
            }
        }
        /// <summary>
        /// Counts pixels into 256 luminance bins using the 0.299/0.587/0.114 weights, with the
        /// result truncated. For example, RGB (100,150,200) gives 140.75 and lands in bin 140.
        /// Alpha is not read, and a null bitmap returns all zeros.
        /// </summary>
        public static unsafe long[] GetHistogram(SKBitmap bitmap)
        {
            long[] histogram = new long[256];
            if (bitmap == null) return histogram;

            // For speed, scale down if too large
            SKBitmap source = bitmap;
            bool disposeSource = false;
            // Images over 262144 pixels are resampled to exactly 512x512 regardless of aspect
            // ratio. Their counts therefore total 262144, not the real pixel count.
            if (bitmap.Width * bitmap.Height > 262144) // 512x512
            {
                source = new SKBitmap(512, 512);
                bitmap.ScalePixels(source, SKSamplingOptions.Default);
                disposeSource = true;
            }
            else if (bitmap.BytesPerPixel != 4)
            {
                // Formats of another pixel size, such as a decoded grayscale image, are read
                // through an RGBA copy.
                source = bitmap.Copy(SKColorType.Rgba8888);
                disposeSource = true;
            }

            byte* ptr = (byte*)source.GetPixels().ToPointer();
            int height = source.Height;
            int width = source.Width;
            int rowBytes = source.RowBytes;

            int rIdx = 0, gIdx = 1, bIdx = 2;
            // A bitmap created with the default colour type can be Bgra8888, so the red and blue
            // offsets are swapped to read each pixel correctly.
            if (source.ColorType == SKColorType.Bgra8888) { rIdx = 2; gIdx = 1; bIdx = 0; }

            for (int y = 0; y < height; y++)
            {
                byte* row = ptr + (y * rowBytes);
                for (int x = 0; x < width; x++)
                {
                    byte r = row[x * 4 + rIdx];
                    byte g = row[x * 4 + gIdx];
                    byte b = row[x * 4 + bIdx];
                    
                    byte lum = (byte)(0.299f * r + 0.587f * g + 0.114f * b);
                    histogram[lum]++;
                }
            }
            
            if (disposeSource) source.Dispose();
            return histogram;
        }
    }
}
