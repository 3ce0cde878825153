/*
 * Exercises ModelManager's image operations on small synthetic bitmaps. The ModelFolder fixture
 * writes TinyModels' ONNX files into a temporary folder and takes the engine folder from the
 * repository's stubs directory. Because the tiny models compute simple functions of pixel values,
 * each test can predict exact pixels: bright halves become the subject, masked pixels turn green
 * and deblur inverts colour. Further tests build a manager over an empty folder, where models and
 * engine report not loaded and calls give null or throw, and check that an already-cancelled token
 * stops a job.
 */
using AIImageFix.Inference;
using SkiaSharp;
using Xunit;
using static AIImageFix.Tests.TestEnvironment;

namespace AIImageFix.Tests;

/// <summary>
/// A model folder holding the tiny models, and the Real-ESRGAN stand-in from stubs/ as the engine.
/// </summary>
public sealed class ModelFolder : IDisposable
{
    /// <summary>
    /// A fresh temporary folder for each fixture instance; Dispose deletes it together with the
    /// models.
    /// </summary>
    public string ModelDir { get; } = Directory.CreateTempSubdirectory("AIImageFixTests_models").FullName;
    /// <summary>
    /// The engine folder is used where it lies and not copied, so Dispose leaves it alone.
    /// </summary>
    public string EngineDir { get; } = Path.Combine(RepoRoot(), "stubs");

    public ModelFolder()
    {
        TinyModels.BiRefNet(Path.Combine(ModelDir, "birefnet.onnx"));
        TinyModels.Depth(Path.Combine(ModelDir, "depth_anything_v2.onnx"));
        TinyModels.Lama(Path.Combine(ModelDir, "lama.onnx"));
        TinyModels.Deblur(Path.Combine(ModelDir, "deblur.onnx"));
    }

    /// <summary>
    /// Walks up from the test binary's folder until one holds AIImageFix.sln; if no ancestor does,
    /// Parent becomes null and the loop throws NullReferenceException.
    /// </summary>
    public static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "AIImageFix.sln"))) dir = dir.Parent!;
        return dir.FullName;
    }

    public void Dispose() => Directory.Delete(ModelDir, true);
}

public class ModelManagerTests : IClassFixture<ModelFolder>
{
    private readonly ModelManager _models;

    /// <summary>
    /// Each test instance builds its own ModelManager over the one shared fixture folder.
    /// </summary>
    public ModelManagerTests(ModelFolder folder) => _models = new ModelManager(folder.ModelDir, folder.EngineDir);

    /// <summary>Squares of 8 pixels alternating between two greys.</summary>
    private static void Checker(SKCanvas canvas, int x0, int width, int height, byte a, byte b)
    {
        for (int y = 0; y < height; y += 8)
            for (int x = x0; x < x0 + width; x += 8)
            {
                // The parity of (x + y) / 8 chooses the grey: the cell at x=8, y=0 gives 1, which
                // is odd, so b; the cell at x=8, y=8 gives 2, so a. With x0 = 32, a multiple of 8,
                // the right half keeps the same phase.
                byte v = ((x + y) / 8 % 2 == 0) ? a : b;
                using var paint = new SKPaint { Color = new SKColor(v, v, v) };
                canvas.DrawRect(x, y, 8, 8, paint);
            }
    }

    [Fact]
    public void GetSubjectMask_MarksBrightPixelsOrGivesNull()
    {
        // The fixture wrote birefnet.onnx, so the model is loaded.
        Assert.True(_models.IsBiRefNetLoaded);
        // The tiny BiRefNet outputs 10 × the channel mean of the ImageNet-normalised input, so the
        // white left half gives a positive logit and the black right half a negative one.
        using var image = Halves(40, 20, SKColors.White, SKColors.Black);
        using var mask = _models.GetSubjectMask(image, 0.5f, CancellationToken.None);
        Assert.NotNull(mask);
        // The mask comes back at the source size, not the model's 1024 × 1024, as a single-channel
        // Alpha8 bitmap.
        Assert.Equal((40, 20, SKColorType.Alpha8), (mask!.Width, mask.Height, mask.ColorType));
        Assert.Equal(255, mask.GetPixel(5, 10).Alpha);
        Assert.Equal(0, mask.GetPixel(35, 10).Alpha);

        using var dark = Solid(40, 20, SKColors.Black);
        // An all-black image has no foreground, and GetSubjectMask then gives null rather than an
        // empty mask.
        Assert.Null(_models.GetSubjectMask(dark, 0.5f, CancellationToken.None));
    }

    [Fact]
    public void RemoveBackground_MakesBackgroundTransparent()
    {
        using var image = Halves(40, 20, SKColors.White, SKColors.Black);
        using var cut = _models.RemoveBackground(image, CancellationToken.None);
        Assert.NotNull(cut);
        // Subject pixels keep their exact colour, and background alpha drops to 0.
        Assert.Equal(SKColors.White, cut!.GetPixel(5, 10));
        Assert.Equal(0, cut.GetPixel(35, 10).Alpha);
    }

    [Fact]
    public void Repair_FillsOnlyMaskedPixels()
    {
        using var image = Solid(40, 40, SKColors.Red);
        // Drawing white into Alpha8 writes only alpha: 255 inside the 10 × 10 square at (10,10)
        // and 0 elsewhere.
        using var mask = new SKBitmap(40, 40, SKColorType.Alpha8, SKAlphaType.Premul);
        using (var canvas = new SKCanvas(mask))
        using (var paint = new SKPaint { Color = SKColors.White })
        {
            canvas.Clear(SKColors.Transparent);
            canvas.DrawRect(10, 10, 10, 10, paint);
        }
        using var repaired = _models.Repair(image, mask, CancellationToken.None);
        Assert.Equal((40, 40), (repaired.Width, repaired.Height));
        var filled = repaired.GetPixel(15, 15);
        // Inside the mask the tiny LaMa writes (0,255,0), checked here with a margin; the loop
        // below requires every pixel outside the square to stay exactly red.
        Assert.True(filled.Green > 200 && filled.Red < 50, filled.ToString());
        for (int y = 0; y < 40; y++)
            for (int x = 0; x < 40; x++)
                if (x < 10 || x >= 20 || y < 10 || y >= 20)
                    Assert.Equal(SKColors.Red, repaired.GetPixel(x, y));
    }

    [Fact]
    public void Deblur_RunsTheModelAndKeepsAlpha()
    {
        Assert.True(_models.IsDeblurLoaded);
        using var image = Halves(30, 20, SKColors.Transparent, SKColors.Red);
        using var res = _models.Deblur(image, CancellationToken.None);
        Assert.Equal((30, 20), (res.Width, res.Height));
        // Deblur computes 1 − x per channel, so red (255,0,0) becomes (0,255,255).
        Assert.Equal(new SKColor(0, 255, 255), res.GetPixel(25, 10));
        // The model has no alpha channel, so the transparent left half keeping alpha 0 shows that
        // alpha is carried over from the input.
        Assert.Equal(0, res.GetPixel(5, 10).Alpha);
    }

    [Fact]
    public void Apply3DBlur_KeepsFocusSharpAndBlursTheRestInsideMask()
    {
        using var image = Solid(64, 32, SKColors.Black);
        using (var canvas = new SKCanvas(image))
        {
            // The tiny depth model reads brightness as nearness, so the bright left checker is
            // near and the dark right one far.
            Checker(canvas, 0, 32, 32, 200, 255); // near
            Checker(canvas, 32, 32, 32, 20, 60);  // far
        }

        // With no mask, columns 0–23, well clear of the boundary at 32, must come back unchanged.
        using var res = _models.Apply3DBlur(image, 1.0f, 3f, 0.3f, null, CancellationToken.None);
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 24; x++)
                Assert.Equal(image.GetPixel(x, y), res.GetPixel(x, y));
        // Passes if any row of column 44, in the far half, differs from the original.
        Assert.Contains(Enumerable.Range(0, 32), y => res.GetPixel(44, y) != image.GetPixel(44, y));

        // With a mask over the top half, the far bottom stays sharp too.
        using var mask = Solid(64, 32, SKColors.Transparent);
        // White over rows 0–15 marks the top half; the bottom half stays transparent.
        using (var canvas = new SKCanvas(mask))
        using (var paint = new SKPaint { Color = SKColors.White })
            canvas.DrawRect(0, 0, 64, 16, paint);
        using var masked = _models.Apply3DBlur(image, 1.0f, 3f, 0.3f, mask, CancellationToken.None);
        // Far pixels on row 4, inside the mask, are still blurred.
        Assert.Contains(Enumerable.Range(40, 20), x => masked.GetPixel(x, 4) != image.GetPixel(x, 4));
        // Row 28 lies outside the mask, so the whole far half of it must match the original.
        for (int x = 32; x < 64; x++)
            Assert.Equal(image.GetPixel(x, 28), masked.GetPixel(x, 28));
    }

    [Fact]
    public async Task UpscaleAsync_EnlargesThroughTheEngine()
    {
        Assert.True(_models.IsRealEsrganLoaded);
        // Counts AIImageFix_upscale_* temp files before the run; an equal count afterwards shows
        // UpscaleAsync removed what it created.
        int tempsBefore = Directory.GetFiles(Path.GetTempPath(), "AIImageFix_upscale_*").Length;
        using var image = Halves(10, 6, SKColors.Red, SKColors.Blue);
        // Scale 3 turns 10 × 6 into 30 × 18; pixel (2,9) maps back to (0,3) in the red left half.
        using var res = await _models.UpscaleAsync(image, 3, CancellationToken.None);
        Assert.NotNull(res);
        Assert.Equal((30, 18), (res!.Width, res.Height));
        Assert.Equal(SKColors.Red, res.GetPixel(2, 9));
        Assert.Equal(tempsBefore, Directory.GetFiles(Path.GetTempPath(), "AIImageFix_upscale_*").Length);
    }

    [Fact]
    public async Task MissingModelsAndEngine_ReportNotLoaded()
    {
        // A fresh empty folder, so the Models and engines paths below do not exist.
        string empty = Directory.CreateTempSubdirectory("AIImageFixTests_empty").FullName;
        try
        {
            var models = new ModelManager(Path.Combine(empty, "Models"), Path.Combine(empty, "engines"));
            using var image = Solid(8, 8, SKColors.White);
            Assert.False(models.IsBiRefNetLoaded);
            Assert.False(models.IsDeblurLoaded);
            Assert.False(models.IsRealEsrganLoaded);
            // With no models, the mask and the upscale give null, while Repair throws
            // InvalidOperationException.
            Assert.Null(models.GetSubjectMask(image, 0.5f, CancellationToken.None));
            Assert.Null(await models.UpscaleAsync(image, 2, CancellationToken.None));
            Assert.Throws<InvalidOperationException>(() => models.Repair(image, image, CancellationToken.None));
        }
        finally
        {
            Directory.Delete(empty, true);
        }
    }

    [Fact]
    public void CancelledToken_StopsTheJob()
    {
        using var image = Solid(8, 8, SKColors.White);
        // new CancellationToken(true) is already cancelled, so the job throws
        // OperationCanceledException instead of returning a mask.
        Assert.Throws<OperationCanceledException>(() => _models.GetSubjectMask(image, 0.5f, new CancellationToken(true)));
    }
}
