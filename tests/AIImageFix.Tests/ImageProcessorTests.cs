/*
 * Exercises each ImageProcessor operation on small generated bitmaps, built with the Solid and
 * Halves helpers, and checks sizes and chosen pixels against the expected geometry or tone change.
 * Filters with no exact expected output are judged by two measures. Luma is a brightness average.
 * EdgeEnergy sums brightness steps along a row, so sharpening must raise it and smoothing must
 * lower it.
 */
using AIImageFix.Core;
using ImageMagick;
using SkiaSharp;
using Xunit;
using static AIImageFix.Tests.TestEnvironment;

namespace AIImageFix.Tests;

public class ImageProcessorTests
{
    /// <summary>
    /// This is a plain unweighted average of the three channels, not a perceptual luma.
    /// </summary>
    private static int Luma(SKColor c) => (c.Red + c.Green + c.Blue) / 3;

    /// <summary>Sum of the brightness steps between neighbours along one row: grows when edges sharpen.</summary>
    private static int EdgeEnergy(SKBitmap bmp, int y)
    {
        // Example: the row 60, 60, 190, 190 gives 0 + 130 + 0 = 130. Blurring spreads that one
        // step over several pixels, and the steps add up to less when the edge overshoots less.
        int sum = 0;
        for (int x = 1; x < bmp.Width; x++) sum += Math.Abs(Luma(bmp.GetPixel(x, y)) - Luma(bmp.GetPixel(x - 1, y)));
        return sum;
    }

    [Fact]
    public void Crop_TakesTheRegionFromItsOrigin()
    {
        using var src = Halves(8, 4, SKColors.Red, SKColors.Blue);
        // SKRectI takes left, top, right and bottom, so the rectangle spans x 3..5 and y 1..2
        // (3x2). Result x=0 is source x=3, in the red half below x=4. Result x=2 is source x=5, in
        // the blue half.
        using var res = ImageProcessor.Crop(src, new SKRectI(3, 1, 6, 3));
        Assert.Equal((3, 2), (res.Width, res.Height));
        Assert.Equal(SKColors.Red, res.GetPixel(0, 0));
        Assert.Equal(SKColors.Blue, res.GetPixel(2, 1));
    }

    [Fact]
    public void Rotate_QuarterTurnSwapsSidesAndFillsCornersWithBackground()
    {
        using var src = Halves(40, 20, SKColors.Red, SKColors.Blue);
        using var quarter = ImageProcessor.Rotate(src, 90);
        Assert.Equal((20, 40), (quarter.Width, quarter.Height));
        // Clockwise: the left (red) half ends up on top.
        Assert.Equal(SKColors.Red, quarter.GetPixel(10, 5));
        Assert.Equal(SKColors.Blue, quarter.GetPixel(10, 35));

        using var tilted = ImageProcessor.Rotate(src, 30, SKColors.Green);
        // The bounding box of a 40x20 image turned 30 degrees is 40·cos30 + 20·sin30 ≈ 44.6 wide
        // and 40·sin30 + 20·cos30 ≈ 37.3 high, rounded up to 45x38. The corner (0,0) lies outside
        // the turned image, so it shows the green background.
        Assert.Equal((45, 38), (tilted.Width, tilted.Height));
        Assert.Equal(SKColors.Green, tilted.GetPixel(0, 0));
    }

    [Fact]
    public void Flip_MirrorsHorizontallyOrVertically()
    {
        using var src = Halves(10, 10, SKColors.Red, SKColors.Blue);
        using var h = ImageProcessor.Flip(src, horizontal: true);
        // A horizontal flip moves the red left half to the right. A vertical flip leaves
        // left/right halves in place, so (0,0) stays red and (9,9) stays blue.
        Assert.Equal(SKColors.Blue, h.GetPixel(0, 5));
        Assert.Equal(SKColors.Red, h.GetPixel(9, 5));
        using var v = ImageProcessor.Flip(src, horizontal: false);
        Assert.Equal(SKColors.Red, v.GetPixel(0, 0));
        Assert.Equal(SKColors.Blue, v.GetPixel(9, 9));
    }

    [Fact]
    public void Resize_SamplingsOfTheResizeTool()
    {
        // The four samplings that MainViewModel builds for ResizeMethod.
        var samplings = new Dictionary<ResizeMethod, SKSamplingOptions>
        {
            [ResizeMethod.Nearest] = new SKSamplingOptions(SKFilterMode.Nearest),
            [ResizeMethod.Linear] = new SKSamplingOptions(SKFilterMode.Linear),
            [ResizeMethod.BicubicSharp] = new SKSamplingOptions(SKCubicResampler.CatmullRom),
            [ResizeMethod.BicubicSmooth] = new SKSamplingOptions(SKCubicResampler.Mitchell),
        };
        using var src = Halves(2, 1, SKColors.Black, SKColors.White);
        foreach (var (method, sampling) in samplings)
        {
            // Scaling the 2x1 black/white pair by four maps result x=3 (centre 3.5) to source x ≈
            // 0.875, just left of the edge. Nearest takes pure black, while the linear and cubic
            // filters blend it to a value strictly between 0 and 255.
            using var res = ImageProcessor.Resize(src, 8, 2, sampling);
            Assert.Equal((8, 2), (res.Width, res.Height));
            Assert.Equal(src.ColorType, res.ColorType);
            int nearEdge = res.GetPixel(3, 0).Red;
            if (method == ResizeMethod.Nearest) Assert.Equal(0, nearEdge);
            else Assert.InRange(nearEdge, 1, 254);
        }
    }

    [Fact]
    public void ChangeCanvasSize_PlacesImageAtOffsetOnBackground()
    {
        using var src = Solid(2, 2, SKColors.Red);
        // The 2x2 image at offset (1,1) covers x and y 1..2 on the 5x4 canvas. So (2,2) is red
        // while (0,0) and (3,3) are background blue.
        using var res = ImageProcessor.ChangeCanvasSize(src, 5, 4, 1, 1, SKColors.Blue);
        Assert.Equal((5, 4), (res.Width, res.Height));
        Assert.Equal(SKColors.Blue, res.GetPixel(0, 0));
        Assert.Equal(SKColors.Red, res.GetPixel(2, 2));
        Assert.Equal(SKColors.Blue, res.GetPixel(3, 3));

        // A negative offset crops.
        using var cropped = ImageProcessor.ChangeCanvasSize(src, 1, 1, -1, -1, SKColors.Blue);
        // With offset (-1,-1) the 1x1 canvas shows source pixel (1,1), and the rest of the image
        // falls outside.
        Assert.Equal(SKColors.Red, cropped.GetPixel(0, 0));
    }

    [Theory]
    [InlineData(SharpenMethod.Standard)]
    [InlineData(SharpenMethod.Adaptive)]
    [InlineData(SharpenMethod.UnsharpMask)]
    public void Sharpen_EachMethodSteepensASoftEdge(SharpenMethod method)
    {
        using var hard = Halves(32, 8, new SKColor(60, 60, 60), new SKColor(190, 190, 190));
        // The hard edge is blurred first, so every sharpen method has a soft ramp to steepen. It
        // passes when row 4's edge energy ends up above the blurred one.
        using var soft = ImageProcessor.Blur(hard, 2);
        using var res = ImageProcessor.Sharpen(soft, method, 2.0f, 0, 2.0, 0);
        Assert.Equal((32, 8), (res.Width, res.Height));
        Assert.True(EdgeEnergy(res, 4) > EdgeEnergy(soft, 4), $"{method}: {EdgeEnergy(res, 4)} vs {EdgeEnergy(soft, 4)}");
    }

    [Fact]
    public void DistortPerspective_StretchesTheQuadAndNeedsFourPoints()
    {
        using var src = Solid(100, 100, SKColors.Red);
        // Fewer than four points returns the input itself.
        Assert.Same(src, ImageProcessor.DistortPerspective(src, new[] { new SKPoint(0, 0), new SKPoint(10, 0), new SKPoint(10, 10) }));

        // The top edge of this quad is 40 pixels wide and the bottom is 100. Mapping the quad to
        // the full square stretches the image's top, so the output bounds exceed 100 pixels.
        var quad = new[] { new SKPoint(30, 0), new SKPoint(70, 0), new SKPoint(100, 100), new SKPoint(0, 100) };
        using var res = ImageProcessor.DistortPerspective(src, quad);
        Assert.NotSame(src, res);
        // The narrow top edge is stretched to the full width, so the image's own top corners fall
        // outside and the best-fit output grows wider than the input.
        Assert.True(res.Width > 100, $"width {res.Width}");
        // At least one bottom-row pixel must be transparent, so areas the distortion leaves
        // uncovered are left empty rather than filled.
        Assert.Contains(Enumerable.Range(0, res.Width), x => res.GetPixel(x, res.Height - 1).Alpha == 0);
    }

    [Fact]
    public void DistortLens_BarrelLeavesCentreAndEmptiesCorners()
    {
        using var src = Solid(60, 60, SKColors.Red);
        // A positive amount of 0.3 pulls the edges inwards while keeping the size. The centre
        // pixel stays red and the corner (0,0) is left with alpha 0.
        using var res = ImageProcessor.DistortLens(src, 0.3);
        Assert.Equal((60, 60), (res.Width, res.Height));
        Assert.Equal(SKColors.Red, res.GetPixel(30, 30));
        Assert.Equal(0, res.GetPixel(0, 0).Alpha);
    }

    [Theory]
    [InlineData(AutoColourMethod.AutoGamma)]
    [InlineData(AutoColourMethod.AutoLevel)]
    [InlineData(AutoColourMethod.Normalize)]
    [InlineData(AutoColourMethod.WhiteBalance)]
    public void AutoColour_EachMethodCorrectsADullImage(AutoColourMethod method)
    {
        // A dark, low-contrast image with a warm cast.
        using var src = Halves(20, 10, new SKColor(70, 50, 40), new SKColor(110, 90, 80));
        // The source halves have Luma 53 and 93, a gap of 40, and the light half has red 110
        // against blue 80, a gap of 30. Each branch checks that this method moved its own measure
        // past those starting values, reading (2,5) in the dark half and (17,5) in the light half.
        using var res = ImageProcessor.AutoColour(src, method);
        var dark = res.GetPixel(2, 5);
        var light = res.GetPixel(17, 5);
        switch (method)
        {
            case AutoColourMethod.AutoGamma:
                // Mean brightness is lifted towards mid-grey.
                Assert.True(Luma(light) > 110 && Luma(dark) > 60, $"{dark} {light}");
                break;
            case AutoColourMethod.AutoLevel:
            case AutoColourMethod.Normalize:
                // The range is stretched: the gap of 40 between the halves more than triples.
                Assert.True(Luma(light) - Luma(dark) > 120, $"{dark} {light}");
                break;
            case AutoColourMethod.WhiteBalance:
                // The cast is reduced: red and blue move together.
                Assert.True(Math.Abs(light.Red - light.Blue) < 30, $"{light}");
                break;
        }
    }

    [Fact]
    public void Modulate_ZeroSaturationGivesGrey()
    {
        using var src = Solid(4, 4, new SKColor(200, 40, 40));
        // With zero saturation, all three channels must come out equal, whatever brightness the
        // red source had.
        using var res = ImageProcessor.Modulate(src, 100, 0, 100);
        var c = res.GetPixel(1, 1);
        Assert.Equal(c.Red, c.Green);
        Assert.Equal(c.Green, c.Blue);
    }

    [Fact]
    public void Contrast_PushesToneAwayFromMidpoint()
    {
        using var src = Halves(10, 4, new SKColor(90, 90, 90), new SKColor(165, 165, 165));
        using var res = ImageProcessor.Contrast(src, 10, 50);
        // The two tones lie on either side of the mid-grey 127.5, so more contrast must push 90
        // lower and 165 higher.
        Assert.True(res.GetPixel(1, 1).Red < 90);
        Assert.True(res.GetPixel(8, 1).Red > 165);
    }

    [Fact]
    public void Denoise_SmoothsNoise()
    {
        // The fixed seed makes the noise the same on every run. Values stay within 98..158, so the
        // byte cast never wraps.
        var rnd = new Random(1);
        using var src = new SKBitmap(new SKImageInfo(32, 32, SKColorType.Rgba8888, SKAlphaType.Premul));
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 32; x++)
            {
                byte v = (byte)(128 + rnd.Next(-30, 31));
                src.SetPixel(x, y, new SKColor(v, v, v));
            }
        using var res = ImageProcessor.Denoise(src, 25, 0.5);
        // Smoothing must cut row 16's edge energy by more than a quarter. The integer arithmetic
        // uses three quarters of the source value, rounded down.
        Assert.True(EdgeEnergy(res, 16) < EdgeEnergy(src, 16) * 3 / 4, $"{EdgeEnergy(res, 16)} vs {EdgeEnergy(src, 16)}");
    }

    [Fact]
    public void Annotate_DrawsTextWithDropShadow()
    {
        // The first font Magick.NET knows about is used, so the test does not depend on any
        // particular font being installed.
        string font = MagickNET.FontNames.First();
        using var src = Solid(200, 100, SKColors.White);
        using var res = ImageProcessor.Annotate(src, "Hello", Gravity.Northwest, 20, 20, font, 40, "", TextAlignment.Left,
            0, 0, 0, SKColors.Black, SKColors.Transparent, 1, SKColors.Transparent, 0, 0, 0, 0,
            dropShadowEnabled: true, shadowSize: 6, shadowBlur: 1, shadowTransparency: 100, shadowColor: SKColors.Red);
        Assert.Equal((200, 100), (res.Width, res.Height));
        var pixels = Enumerable.Range(0, 200 * 100).Select(i => res.GetPixel(i % 200, i / 200)).ToList();
        Assert.Contains(pixels, c => c.Red < 60 && c.Green < 60 && c.Blue < 60);           // the text
        Assert.Contains(pixels, c => c.Red > 150 && c.Green < 100 && c.Blue < 100);        // its red shadow
        // The text starts at (20,20) at size 40, so the bottom-right corner is left as the white
        // source and the output keeps the source size.
        Assert.Equal(SKColors.White, res.GetPixel(199, 99));
    }

    [Fact]
    public void Blur_SoftensAHardEdge()
    {
        using var src = Halves(40, 20, SKColors.Black, SKColors.White);
        using var res = ImageProcessor.Blur(src, 2);
        // Pixel 19 sits next to the black/white edge at x=20 and must be blended. Pixel 10 lies
        // far beyond a radius of 2 and stays pure black.
        Assert.InRange((int)res.GetPixel(19, 10).Red, 20, 235);
        Assert.Equal(SKColors.Black, res.GetPixel(10, 10));
        // All four corners stay fully opaque, so the blur does not fade the border towards
        // transparency.
        Assert.All(new[] { res.GetPixel(0, 0), res.GetPixel(39, 0), res.GetPixel(0, 19), res.GetPixel(39, 19) }, c => Assert.Equal(255, c.Alpha));
    }

    [Fact]
    public void AdjustBrightness_AddsTheOffsetToEachChannel()
    {
        using var src = Solid(2, 2, new SKColor(100, 50, 0));
        // An offset of 0.1 is about 25.5 on the 0..255 scale, so red 100 goes to about 125.5 and
        // green 50 to about 75.5. The ranges allow for rounding, and alpha is untouched.
        using var res = ImageProcessor.AdjustBrightness(src, 0.1f);
        var c = res.GetPixel(0, 0);
        Assert.InRange((int)c.Red, 124, 128);
        Assert.InRange((int)c.Green, 74, 78);
        Assert.InRange((int)c.Blue, 24, 28);
        Assert.Equal(255, c.Alpha);
    }

    [Fact]
    public void Masks_ApplyCompositeAndFeather()
    {
        using var image = Solid(20, 20, SKColors.Red);
        using var processed = Solid(20, 20, SKColors.Blue);
        using var mask = Solid(20, 20, SKColors.Transparent);
        using (var canvas = new SKCanvas(mask))
        using (var paint = new SKPaint { Color = SKColors.White })
            canvas.DrawRect(0, 0, 10, 20, paint);

        // The mask is opaque white over columns 0..9 and transparent elsewhere. ApplyMask keeps
        // red there and makes the right side transparent.
        using var applied = ImageProcessor.ApplyMask(image, mask);
        Assert.Equal(SKColors.Red, applied.GetPixel(1, 10));
        Assert.Equal(0, applied.GetPixel(15, 10).Alpha);

        // CompositeWithMask takes the processed blue where the mask covers and keeps the original
        // red elsewhere.
        using var composite = ImageProcessor.CompositeWithMask(image, processed, mask);
        Assert.Equal(SKColors.Blue, composite.GetPixel(1, 10));
        Assert.Equal(SKColors.Red, composite.GetPixel(15, 10));

        using var feathered = ImageProcessor.FeatherMask(mask, 1);
        // Feathering by 1 makes the boundary column x=10 partly covered. Column 5, well inside the
        // mask, stays fully covered.
        Assert.InRange((int)feathered.GetPixel(10, 10).Alpha, 1, 254);
        Assert.Equal(255, feathered.GetPixel(5, 10).Alpha);
    }

    [Fact]
    public void GetHistogram_CountsLuma()
    {
        using var src = Halves(4, 2, SKColors.Black, SKColors.White);
        var hist = ImageProcessor.GetHistogram(src);
        // The 4x2 halves give four black and four white pixels, counted in bins 0 and 255, and the
        // total equals the pixel count.
        Assert.Equal(4, hist[0]);
        Assert.Equal(4, hist[255]);
        Assert.Equal(8, hist.Sum());

        // A grayscale image, one byte a pixel, as SKBitmap.Decode gives for a grey PNG.
        using var gray = new SKBitmap(new SKImageInfo(4, 2, SKColorType.Gray8, SKAlphaType.Opaque));
        gray.Erase(SKColors.White);
        var grayHist = ImageProcessor.GetHistogram(gray);
        Assert.Equal(8, grayHist[255]);

        // Larger images are scaled to 512x512 first.
        using var big = Solid(600, 500, new SKColor(0, 255, 0));
        var bigHist = ImageProcessor.GetHistogram(big);
        // The 600x500 image is counted as 512x512 pixels, so the aspect ratio is not kept. All of
        // them fall in bin 149, not the 85 a plain average of pure green would give, so the
        // histogram weights the channels unequally.
        Assert.Equal(512 * 512, bigHist[149]);
    }
}
