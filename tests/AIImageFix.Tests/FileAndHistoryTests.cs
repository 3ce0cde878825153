/*
 * Follows the app's open and save path. A JPEG is read with Magick.NET, converted to an SKBitmap
 * and stored in HistoryManager with its EXIF, then flattened and written back, and the EXIF must
 * survive the trip. A second test walks HistoryManager through push, undo, redo, branching and
 * both forms of Reset.
 */
using AIImageFix.Core;
using ImageMagick;
using SkiaSharp;
using Xunit;
using static AIImageFix.Tests.TestEnvironment;

namespace AIImageFix.Tests;

public class FileAndHistoryTests
{
    [Fact]
    public void OpenAndSave_KeepsPixelsAndExif()
    {
        string dir = Directory.CreateTempSubdirectory("AIImageFixTests_io").FullName;
        try
        {
            string input = Path.Combine(dir, "in.jpg");
            // The input is a 40x20 red JPEG whose EXIF carries an Artist tag.
            using (var made = new MagickImage(MagickColors.Red, 40, 20))
            {
                var profile = new ExifProfile();
                profile.SetValue(ExifTag.Artist, "Tester");
                made.SetProfile(profile);
                made.Write(input);
            }

            // As MainViewModel.LoadImage opens it.
            SKBitmap bmp;
            IExifProfile? exif;
            using (var opened = new MagickImage(input))
            {
                exif = opened.GetExifProfile();
                bmp = ImageProcessor.MagickImageToSKBitmap(opened);
            }
            Assert.Equal((40, 20), (bmp.Width, bmp.Height));
            // The bounds are loose because JPEG compression shifts the colours slightly.
            Assert.True(bmp.GetPixel(5, 5).Red > 240 && bmp.GetPixel(5, 5).Green < 20);

            var history = new HistoryManager();
            history.Reset(bmp, "Open", exif);

            // As MainViewModel.SaveToPath writes a JPEG: flattened on the canvas colour, with the
            // current step's EXIF.
            string output = Path.Combine(dir, "out.jpg");
            // JPEG has no alpha channel, so the current image is drawn over opaque white before
            // conversion. Any transparency becomes white instead of an undefined colour.
            using (var flat = new SKBitmap(bmp.Width, bmp.Height, SKColorType.Rgba8888, SKAlphaType.Opaque))
            {
                using (var canvas = new SKCanvas(flat))
                {
                    canvas.Clear(SKColors.White);
                    canvas.DrawBitmap(history.Current, 0, 0);
                }
                using var toWrite = ImageProcessor.SKBitmapToMagickImage(flat);
                toWrite.Quality = 90;
                toWrite.SetProfile(history.CurrentExif!);
                toWrite.Write(output);
            }

            using var reread = new MagickImage(output);
            // Magick.NET reports width and height as unsigned values, hence the 40u and 20u.
            Assert.Equal((40u, 20u), (reread.Width, reread.Height));
            Assert.Equal("Tester", reread.GetExifProfile()?.GetValue(ExifTag.Artist)?.Value);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void History_PushUndoRedoResetAndBranch()
    {
        var history = new HistoryManager();
        Assert.Null(history.Current);
        history.Push(Solid(4, 4, SKColors.Red), "Open");
        history.Push(Solid(4, 4, SKColors.Green), "Blur");
        history.Push(Solid(4, 4, SKColors.Blue), "Crop");
        Assert.Equal(2, history.CurrentIndex);
        // A 4x4 image still gives an 80-pixel-wide thumbnail, so thumbnails are scaled to that
        // width, upwards too.
        Assert.Equal(80, history.Items[0].Thumbnail.Width);

        // Undo returns the bitmap of the step before. From index 2 it goes to 1 (green), then to 0
        // (red), and a third Undo at index 0 gives null.
        Assert.Equal(SKColors.Green, history.Undo()!.GetPixel(0, 0));
        Assert.Equal(SKColors.Red, history.Undo()!.GetPixel(0, 0));
        Assert.Null(history.Undo()); // never before the first item
        Assert.Equal(SKColors.Green, history.Redo()!.GetPixel(0, 0));

        // A new push drops the redo branch.
        history.Push(Solid(4, 4, SKColors.White), "Flip");
        Assert.Equal(new[] { "Open", "Blur", "Flip" }, history.Items.Select(i => i.Action));
        Assert.Null(history.Redo());

        // Reset with an image but no EXIF leaves a single item at index 0 and clears CurrentExif.
        history.Reset(Solid(2, 2, SKColors.Black), "Paste");
        Assert.Single(history.Items);
        Assert.Equal(0, history.CurrentIndex);
        Assert.Null(history.CurrentExif);

        // Emptied with no new image: bindings are told, so none keeps the freed bitmap.
        var changed = new List<string?>();
        history.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
        history.Reset();
        Assert.Null(history.Current);
        Assert.Contains(nameof(HistoryManager.Current), changed);
    }
}
