// Stand-in for SkiaSharp.Views.WPF (not served by NuGet here): the members the app calls, doing the
// real drawing. On render, SKElement hands OnPaintSurface a surface over a WPF bitmap of the
// element's size and shows it, so InvalidateVisual repaints. The surface is sized in
// device-independent units, the units ImageCanvas uses for its offsets and mouse positions.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkiaSharp.Views.Desktop;

namespace SkiaSharp.Views.WPF;

public class SKElement : FrameworkElement
{
    private WriteableBitmap? _bitmap;

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        int width = (int)ActualWidth;
        int height = (int)ActualHeight;
        if (width <= 0 || height <= 0) return;

        if (_bitmap == null || _bitmap.PixelWidth != width || _bitmap.PixelHeight != height)
        {
            _bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Pbgra32, null);
        }

        var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
        _bitmap.Lock();
        using (var surface = SKSurface.Create(info, _bitmap.BackBuffer, _bitmap.BackBufferStride))
        {
            OnPaintSurface(new SKPaintSurfaceEventArgs(surface, info));
            surface.Canvas.Flush();
        }
        _bitmap.AddDirtyRect(new Int32Rect(0, 0, width, height));
        _bitmap.Unlock();

        drawingContext.DrawImage(_bitmap, new Rect(0, 0, width, height));
    }

    protected virtual void OnPaintSurface(SKPaintSurfaceEventArgs e)
    {
    }
}
