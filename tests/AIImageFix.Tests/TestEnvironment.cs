using System.Runtime.CompilerServices;
using SkiaSharp;

namespace AIImageFix.Tests;

/// <summary>
/// Points the user folders (documents for diagnostics, local app data for models) at a fresh
/// temporary home before any test touches the static paths, and holds small bitmap helpers.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "AIImageFixTests_" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Path.Combine(Home, "Documents"));
        Directory.CreateDirectory(Path.Combine(Home, "share"));
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "share"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
        AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { Directory.Delete(Home, true); } catch { } };
    }

    public static SKBitmap Solid(int width, int height, SKColor color)
    {
        var bmp = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
        bmp.Erase(color);
        return bmp;
    }

    /// <summary>Left half one colour, right half another.</summary>
    public static SKBitmap Halves(int width, int height, SKColor left, SKColor right)
    {
        var bmp = Solid(width, height, left);
        using var canvas = new SKCanvas(bmp);
        using var paint = new SKPaint { Color = right };
        canvas.DrawRect(width / 2, 0, width - width / 2, height, paint);
        return bmp;
    }
}
