// Stand-in for SkiaSharp.Views.Desktop.SKPaintSurfaceEventArgs (part of SkiaSharp.Views.WPF, not
// served by NuGet here): the surface to draw on and its size.
namespace SkiaSharp.Views.Desktop;

public class SKPaintSurfaceEventArgs : EventArgs
{
    public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
    {
        Surface = surface;
        Info = info;
    }

    public SKSurface Surface { get; }
    public SKImageInfo Info { get; }
}
