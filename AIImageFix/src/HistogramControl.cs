/*
 * Draws a 256-bin histogram as a filled gray area with a light border, and redraws whenever
 * HistogramData is replaced.
 */
using System.Linq;
using System.Windows;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;

namespace AIImageFix;

public class HistogramControl : SKElement
{
    public static readonly DependencyProperty HistogramDataProperty =
        DependencyProperty.Register("HistogramData", typeof(object), typeof(HistogramControl),
            new PropertyMetadata(null, OnHistogramDataChanged));

    public object? HistogramData
    {
        get => GetValue(HistogramDataProperty);
        set => SetValue(HistogramDataProperty, value);
    }

    /// <summary>
    /// The callback fires only when a different value is assigned, so a redraw needs a new array;
    /// changing an existing array's contents does not trigger one.
    /// </summary>
    private static void OnHistogramDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((HistogramControl)d).InvalidateVisual();
    }

    protected override void OnPaintSurface(SKPaintSurfaceEventArgs e)
    {
        SKCanvas canvas = e.Surface.Canvas;
        canvas.Clear(SKColors.Transparent);

        // Anything other than a 256-element long array leaves the surface cleared and blank.
        if (HistogramData is not long[] data || data.Length != 256) return;

        float width = e.Info.Width;
        float height = e.Info.Height;
        long max = data.Max();
        // An all-zero histogram stays blank, which also avoids dividing by zero in the scaling
        // below.
        if (max == 0) return;

        using var paint = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            Color = SKColors.Gray.WithAlpha(150),
            IsAntialias = true
        };

        using var path = new SKPath();
        path.MoveTo(0, height);

        for (int i = 0; i < 256; i++)
        {
            // Bins span the full width and are scaled against the tallest bin. With width 510 and
            // height 100, bin 51 sits at x 102, and a bin holding half the maximum reaches y 50.
            float x = (i / 255f) * width;
            float y = height - ((float)data[i] / max * height);
            path.LineTo(x, y);
        }

        // Dropping to the bottom-right corner and closing back to the bottom-left start turns the
        // outline into a fillable area.
        path.LineTo(width, height);
        path.Close();

        canvas.DrawPath(path, paint);

        // Draw border
        using var borderPaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            Color = SKColors.LightGray,
            StrokeWidth = 1
        };
        canvas.DrawRect(0, 0, width, height, borderPaint);
    }
}
