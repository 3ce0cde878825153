/*
 * A SkiaSharp element for WPF that shows a bitmap, or a preview in its place, with pan and zoom.
 * Its mouse handlers turn clicks and drags into rectangle or freehand selections, drags of a
 * floating bitmap, distort points or an annotate position, and write them back to dependency
 * properties. Nearly every change callback only repaints. OnPaintSurface then draws, in order: the
 * canvas color, the image, the distort quad, the caret, the floating bitmap with its marching-ants
 * outline, and the selection. FitToCanvas resets zoom and offset when the bitmap, the preview size
 * or the element size changes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;
using System.Collections.ObjectModel;
using System.Windows.Threading;

namespace AIImageFix;

/// <summary>
/// Screen and image coordinates are linked by _offset and ZoomRatio: image = (screen - _offset) /
/// ZoomRatio. Every stored point (selection, path, distort points, caret, moving offset) is in
/// image pixels, and the mouse handlers repeat this conversion.
/// </summary>
public class ImageCanvas : SKElement
{
    /// <summary>
    /// A new bitmap clears both selections and schedules a refit.
    /// </summary>
    public static readonly DependencyProperty BitmapProperty =
        DependencyProperty.Register(nameof(Bitmap), typeof(SKBitmap), typeof(ImageCanvas),
            new PropertyMetadata(null, OnBitmapChanged));

    /// <summary>
    /// Defaults to 1. Its callback keeps the element's center fixed on screen, except while
    /// FitToCanvas is setting it.
    /// </summary>
    public static readonly DependencyProperty ZoomRatioProperty =
        DependencyProperty.Register(nameof(ZoomRatio), typeof(float), typeof(ImageCanvas),
            new PropertyMetadata(1.0f, OnZoomRatioChanged));

    public SKBitmap Bitmap
    {
        get => (SKBitmap)GetValue(BitmapProperty);
        set => SetValue(BitmapProperty, value);
    }

    public float ZoomRatio
    {
        get => (float)GetValue(ZoomRatioProperty);
        set => SetValue(ZoomRatioProperty, value);
    }

    /// <summary>
    /// Both selection properties share OnSelectionChanged, which only repaints. The mouse handlers
    /// keep them exclusive: starting a freehand path clears Selection, and dragging a rectangle
    /// clears SelectionPath.
    /// </summary>
    public static readonly DependencyProperty SelectionProperty =
        DependencyProperty.Register(nameof(Selection), typeof(Rect?), typeof(ImageCanvas),
            new PropertyMetadata(null, OnSelectionChanged));

    public static readonly DependencyProperty SelectionPathProperty =
        DependencyProperty.Register(nameof(SelectionPath), typeof(Point[]), typeof(ImageCanvas),
            new PropertyMetadata(null, OnSelectionChanged));

    /// <summary>
    /// Compared as plain strings. "Pan" and "Freehand" change mouse behaviour, and only "Pan"
    /// changes the cursor.
    /// </summary>
    public static readonly DependencyProperty SelectionModeProperty =
        DependencyProperty.Register(nameof(SelectionMode), typeof(string), typeof(ImageCanvas),
            new PropertyMetadata("Rectangle", OnSelectionModeChanged));

    public Rect? Selection
    {
        get => (Rect?)GetValue(SelectionProperty);
        set => SetValue(SelectionProperty, value);
    }

    public Point[]? SelectionPath
    {
        get => (Point[]?)GetValue(SelectionPathProperty);
        set => SetValue(SelectionPathProperty, value);
    }

    public string SelectionMode
    {
        get => (string)GetValue(SelectionModeProperty);
        set => SetValue(SelectionModeProperty, value);
    }

    private static void OnSelectionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var canvas = (ImageCanvas)d;
        canvas.InvalidateVisual();
    }

    private static void OnSelectionModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var canvas = (ImageCanvas)d;
        canvas.UpdateCursor();
    }

    private void UpdateCursor()
    {
        if (SelectionMode == "Pan")
        {
            this.Cursor = Cursors.Hand;
        }
        else
        {
            // A null local cursor makes the element fall back to the cursor it would have with
            // none set.
            this.Cursor = null;
        }
    }

    /// <summary>
    /// Position at the previous move event, used for incremental panning.
    /// </summary>
    private Point _lastMousePos;
    /// <summary>
    /// Press position, which anchors the rectangle selection and the object-drag delta.
    /// </summary>
    private Point _mouseDownPos;
    /// <summary>
    /// Screen position, in device-independent pixels, of the image's top-left corner.
    /// </summary>
    private SKPoint _offset = SKPoint.Empty;
    /// <summary>
    /// True only when CaptureMouse succeeded on a press that reached capture. OnMouseMove ignores
    /// drags without it.
    /// </summary>
    private bool _isMouseCaptured;
    /// <summary>
    /// Stripe shift for the ants outline, advanced per frame by the animation handler.
    /// </summary>
    private float _dashOffset;
    private bool _isFitting; // Re-entrancy guard for FitToCanvas -> ZoomRatio changed -> FitToCanvas loop
    private bool _caretVisible = true;
    private DispatcherTimer? _caretTimer;
    /// <summary>
    /// Freehand points gathered between press and release; null when no freehand drag is in
    /// progress.
    /// </summary>
    private List<Point>? _currentPath;

    public ImageCanvas()
    {
        MouseWheel += OnMouseWheel;
        MouseDown += OnMouseDown;
        MouseMove += OnMouseMove;
        MouseUp += OnMouseUp;
        
        // Each resize refits. This drops any user zoom, pan and the rectangle selection, because
        // FitToCanvas clears Selection.
        this.SizeChanged += (s, e) => FitToCanvas();

        // Animation loop for ant tracing, hooked to the per-frame event only while the canvas is
        // loaded, so a canvas taken out of the window is not kept alive by it.
        EventHandler animate = (s, e) =>
        {
            // Same tool and bitmap condition under which OnPaintSurface draws the ants, so idle
            // frames cause no repaint.
            if ((ActiveTool == "Move" || ActiveTool == "Insert" || ActiveTool == "Add") && MovingBitmap != null)
            {
                _dashOffset += 0.5f; // Slow smooth crawl
                // At 0.5 per frame the shift wraps after about 2000 frames.
                if (_dashOffset > 1000) _dashOffset = 0;
                InvalidateVisual();
            }
        };
        Loaded += (s, e) => CompositionTarget.Rendering += animate;
        Unloaded += (s, e) =>
        {
            CompositionTarget.Rendering -= animate;
            // The next paint after loading starts the caret blink again.
            _caretTimer?.Stop();
            _caretTimer = null;
        };
    }

    private static void OnBitmapChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var canvas = (ImageCanvas)d;
        // Cleared at once so a repaint before the deferred call does not draw the old selection
        // over the new image.
        canvas.Selection = null;
        canvas.SelectionPath = null;
        // Wait for layout to update before checking size
        canvas.Dispatcher.BeginInvoke(new Action(() =>
        {
            canvas.Selection = null;
            canvas.SelectionPath = null;
            canvas.FitToCanvas();
        }), System.Windows.Threading.DispatcherPriority.Loaded);
        canvas.InvalidateVisual();
    }

    /// <summary>
    /// Default "Select". Paint and the mouse handlers branch on tool names such as "Move",
    /// "Insert", "Add", "Distort", "Annotate", "Crop" and "Erase".
    /// </summary>
    public string ActiveTool
    {
        get => (string)GetValue(ActiveToolProperty);
        set => SetValue(ActiveToolProperty, value);
    }

    /// <summary>
    /// Floating bitmap, drawn over the image at MovingOffset and scaled by MovingScale, in image
    /// coordinates.
    /// </summary>
    public SKBitmap? MovingBitmap
    {
        get => (SKBitmap?)GetValue(MovingBitmapProperty);
        set => SetValue(MovingBitmapProperty, value);
    }

    private static void OnMovingBitmapChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var canvas = (ImageCanvas)d;
        canvas.InvalidateVisual();
    }

    private static void OnActiveToolChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var canvas = (ImageCanvas)d;
        canvas.UpdateCursor();
        // Tool overlays (distort quad, caret) are drawn by tool, so the change repaints.
        canvas.InvalidateVisual();
    }

    /// <summary>
    /// Top-left corner of the floating bitmap in image pixels. Object drags update it.
    /// </summary>
    public Point MovingOffset
    {
        get => (Point)GetValue(MovingOffsetProperty);
        set => SetValue(MovingOffsetProperty, value);
    }

    private static void OnMovingOffsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var canvas = (ImageCanvas)d;
        canvas.InvalidateVisual();
    }

    /// <summary>
    /// Multiplies the floating bitmap's width and height. Paint also divides the outline radius and
    /// stripe size by it, so those stay the same size on screen.
    /// </summary>
    public float MovingScale
    {
        get => (float)GetValue(MovingScaleProperty);
        set => SetValue(MovingScaleProperty, value);
    }

    private static void OnMovingScaleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var canvas = (ImageCanvas)d;
        canvas.InvalidateVisual();
    }


    public static readonly DependencyProperty ActiveToolProperty =
        DependencyProperty.Register(nameof(ActiveTool), typeof(string), typeof(ImageCanvas),
            new PropertyMetadata("Select", OnActiveToolChanged));

    public static readonly DependencyProperty MovingBitmapProperty =
        DependencyProperty.Register(nameof(MovingBitmap), typeof(SKBitmap), typeof(ImageCanvas),
            new PropertyMetadata(null, OnMovingBitmapChanged));

    public static readonly DependencyProperty MovingOffsetProperty =
        DependencyProperty.Register(nameof(MovingOffset), typeof(Point), typeof(ImageCanvas),
            new PropertyMetadata(new Point(0, 0), OnMovingOffsetChanged));

    public static readonly DependencyProperty MovingScaleProperty =
        DependencyProperty.Register(nameof(MovingScale), typeof(float), typeof(ImageCanvas),
            new PropertyMetadata(1.0f, OnMovingScaleChanged));

    /// <summary>
    /// When set, it replaces Bitmap both for drawing and for fitting.
    /// </summary>
    public SKBitmap? PreviewBitmap
    {
        get => (SKBitmap?)GetValue(PreviewBitmapProperty);
        set => SetValue(PreviewBitmapProperty, value);
    }

    /// <summary>
    /// The change callback runs only when a different collection is assigned, not when items are
    /// added. OnMouseDown therefore calls InvalidateVisual itself after adding to the view model's
    /// points.
    /// </summary>
    public ObservableCollection<Point>? DistortPoints
    {
        get => (ObservableCollection<Point>?)GetValue(DistortPointsProperty);
        set => SetValue(DistortPointsProperty, value);
    }

    private static void OnDistortPointsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ImageCanvas canvas)
        {
            canvas.InvalidateVisual();
        }
    }

    /// <summary>
    /// Caret position in image pixels, set by a click with the Annotate tool.
    /// </summary>
    public Point? AnnotatePosition
    {
        get => (Point?)GetValue(AnnotatePositionProperty);
        set => SetValue(AnnotatePositionProperty, value);
    }

    private static void OnAnnotatePositionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ImageCanvas canvas)
        {
            canvas.InvalidateVisual();
        }
    }

    /// <summary>
    /// Filled under the image rectangle, so it shows through transparent pixels. The area outside
    /// the image is cleared to light gray instead.
    /// </summary>
    public SKColor CanvasColor
    {
        get => (SKColor)GetValue(CanvasColorProperty);
        set => SetValue(CanvasColorProperty, value);
    }

    private static void OnCanvasColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ImageCanvas canvas)
        {
            canvas.InvalidateVisual();
        }
    }

    public static readonly DependencyProperty PreviewBitmapProperty =
        DependencyProperty.Register(nameof(PreviewBitmap), typeof(SKBitmap), typeof(ImageCanvas),
            new PropertyMetadata(null, OnPreviewBitmapChanged));

    public static readonly DependencyProperty CanvasColorProperty =
        DependencyProperty.Register(nameof(CanvasColor), typeof(SKColor), typeof(ImageCanvas),
            new PropertyMetadata(SKColors.White, OnCanvasColorChanged));

    public static readonly DependencyProperty DistortPointsProperty =
        DependencyProperty.Register(nameof(DistortPoints), typeof(ObservableCollection<Point>), typeof(ImageCanvas),
            new PropertyMetadata(null, OnDistortPointsChanged));

    public static readonly DependencyProperty AnnotatePositionProperty =
        DependencyProperty.Register(nameof(AnnotatePosition), typeof(Point?), typeof(ImageCanvas),
            new PropertyMetadata(null, OnAnnotatePositionChanged));

    private static void OnPreviewBitmapChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var canvas = (ImageCanvas)d;
        var oldBmp = e.OldValue as SKBitmap;
        var newBmp = e.NewValue as SKBitmap;
        
        // Refits only for a non-null preview whose size is new. For example, replacing an 800x600
        // preview with another 800x600 keeps the user's zoom, while 400x300 refits. Setting the
        // preview to null only repaints.
        if (newBmp != null)
        {
            if (oldBmp == null || oldBmp.Width != newBmp.Width || oldBmp.Height != newBmp.Height)
            {
                // Important: Always refit when preview dimensions change (e.g. crop, release)
                canvas.FitToCanvas();
            }
        }
        
        canvas.InvalidateVisual();
    }

    private static void OnZoomRatioChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var canvas = (ImageCanvas)d;
        if (canvas._isFitting) return; // Skip — FitToCanvas already positioned the offset
        
        float oldZoom = (float)e.OldValue;
        float newZoom = (float)e.NewValue;
        
        // Scale offset relative to center for user-driven zoom (wheel / +/- buttons)
        if (oldZoom > 0 && newZoom > 0 && oldZoom != newZoom && canvas.Bitmap != null)
        {
            float centerX = (float)canvas.ActualWidth / 2;
            float centerY = (float)canvas.ActualHeight / 2;
            float scale = newZoom / oldZoom;
            canvas._offset.X = centerX - (centerX - canvas._offset.X) * scale;
            canvas._offset.Y = centerY - (centerY - canvas._offset.Y) * scale;
        }
        
        canvas.InvalidateVisual();
    }

    /// <summary>
    /// Chooses the smaller axis ratio so the whole image fits, then centers it. Example: an 800x600
    /// element and a 1600x900 bitmap give scaleX 0.5 and scaleY 0.667, so zoom is 0.5, offset.X is
    /// 0 and offset.Y is (600-450)/2 = 75. Returns early before layout, when the size is zero.
    /// </summary>
    private void FitToCanvas()
    {
        // Use PreviewBitmap if available (should match logical dimensions now)
        var refBitmap = PreviewBitmap ?? Bitmap;
        if (refBitmap == null || ActualWidth == 0 || ActualHeight == 0) return;

        _isFitting = true; // Block OnZoomRatioChanged from recomputing offset

        float scaleX = (float)ActualWidth / refBitmap.Width;
        float scaleY = (float)ActualHeight / refBitmap.Height;
        // The ZoomRatio callback runs inside this setter, so the flag must already be set.
        ZoomRatio = Math.Min(scaleX, scaleY);

        // Uses the zoom just assigned and splits the leftover space evenly on both sides.
        _offset.X = (float)(ActualWidth - refBitmap.Width * ZoomRatio) / 2;
        _offset.Y = (float)(ActualHeight - refBitmap.Height * ZoomRatio) / 2;

        _isFitting = false;
        Selection = null;
        InvalidateVisual();
    }

    /// <summary>
    /// After the three transforms below, all drawing is in image pixels. Stroke widths and sizes
    /// are divided by ZoomRatio to stay constant on screen; at zoom 0.5, a 4-pixel stroke shows as
    /// 2 device-independent pixels.
    /// </summary>
    protected override void OnPaintSurface(SKPaintSurfaceEventArgs e)
    {
        var canvas = e.Surface.Canvas;
        canvas.Clear(new SKColor(240, 240, 240));
        var displayBitmap = PreviewBitmap ?? Bitmap;

        if (displayBitmap != null)
        {
            // Paired with the Restore at the end of this branch. The floating-bitmap block nests
            // its own Save and Restore inside it.
            canvas.Save();
            // The surface may be in device pixels (display scaling above 100 percent), while the
            // offset, zoom and mouse positions are in device-independent pixels.
            canvas.Scale(e.Info.Width / (float)ActualWidth, e.Info.Height / (float)ActualHeight);
            canvas.Translate(_offset.X, _offset.Y);
            canvas.Scale(ZoomRatio);

            // -- Draw Base Canvas Color --
            using (var colorPaint = new SKPaint { Color = CanvasColor })
            {
                canvas.DrawRect(0, 0, displayBitmap.Width, displayBitmap.Height, colorPaint);
            }

            using (var paint = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true })
            {
                canvas.DrawBitmap(displayBitmap, 0, 0, paint);
            }
            
            // Draw Distort points and quad
            if (ActiveTool == "Distort" && DistortPoints != null && DistortPoints.Count > 0)
            {
                using var pointPaint = new SKPaint { Color = SKColors.Red, IsAntialias = true, Style = SKPaintStyle.Fill };
                using var linePaint = new SKPaint { Color = SKColors.Blue, StrokeWidth = 2f / ZoomRatio, IsAntialias = true, Style = SKPaintStyle.Stroke };
                
                float r = 5f / ZoomRatio;
                for (int i = 0; i < DistortPoints.Count; i++)
                {
                    var pt = DistortPoints[i];
                    canvas.DrawCircle((float)pt.X, (float)pt.Y, r, pointPaint);
                    if (DistortPoints.Count == 4)
                    {
                        int nextIdx = (i + 1) % 4;
                        var nextPt = DistortPoints[nextIdx];
                        canvas.DrawLine((float)pt.X, (float)pt.Y, (float)nextPt.X, (float)nextPt.Y, linePaint);
                    }
                }
            }

            // Draw Annotate caret
            if (ActiveTool == "Annotate" && AnnotatePosition.HasValue)
            {
                // The blink timer lives only while a caret can be seen. The else branches stop it
                // when the tool changes, the position is cleared or there is no bitmap.
                if (_caretTimer == null)
                {
                    _caretTimer = new DispatcherTimer();
                    // Each tick toggles visibility and repaints, so one full blink takes 1 second.
                    _caretTimer.Interval = TimeSpan.FromMilliseconds(500);
                    _caretTimer.Tick += (s, ev) =>
                    {
                        _caretVisible = !_caretVisible;
                        InvalidateVisual();
                    };
                    _caretTimer.Start();
                }

                if (_caretVisible)
                {
                    using var caretPaint = new SKPaint { Color = SKColors.Red, StrokeWidth = 2f / ZoomRatio, Style = SKPaintStyle.Stroke };
                    float px = (float)AnnotatePosition.Value.X;
                    float py = (float)AnnotatePosition.Value.Y;
                    // Draws a cross whose arms reach 20 device-independent pixels each way from
                    // the click.
                    float size = 20f / ZoomRatio;
                    canvas.DrawLine(px, py - size, px, py + size, caretPaint);
                    canvas.DrawLine(px - size, py, px + size, py, caretPaint);
                }
            }
            else
            {
                _caretTimer?.Stop();
                _caretTimer = null;
            }

            // -- Draw floating object for MoveTool --
            if (MovingBitmap != null)
            {
                // Example: a 200x100 bitmap at scale 1.5 fills a 300x150 rectangle starting at
                // MovingOffset.
                float moveW = MovingBitmap.Width * MovingScale;
                float moveH = MovingBitmap.Height * MovingScale;
                var destRect = new SKRect(
                    (float)MovingOffset.X,
                    (float)MovingOffset.Y,
                    (float)(MovingOffset.X + moveW),
                    (float)(MovingOffset.Y + moveH)
                );

                // 1. Draw the actual object (scaled)
                using (var movePaint = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true })
                {
                    canvas.DrawBitmap(MovingBitmap, destRect, movePaint);
                }

                // 2. Ant Tracing Outline (Marching Ants)
                if (ActiveTool == "Move" || ActiveTool == "Insert" || ActiveTool == "Add")
                {
                    canvas.Save();
                    // Moves the origin to the floating bitmap's corner, in its own pixel units, so
                    // the layer steps below can draw it at 0,0.
                    canvas.Translate((float)MovingOffset.X, (float)MovingOffset.Y);
                    canvas.Scale(MovingScale);

                    // Create outline using blend mode trick onto a temp layer
                    using (var layerPaint = new SKPaint())
                    {
                        // An offscreen layer confines the blend modes below to the outline. The
                        // Restore at the end of this block composites the layer onto the image.
                        canvas.SaveLayer(layerPaint);

                        // Draw dilated mask in White
                        float dilateRadius = 2.0f / (ZoomRatio * MovingScale);
                        using (var outlinePaint = new SKPaint())
                        {
                            outlinePaint.ImageFilter = SKImageFilter.CreateDilate(dilateRadius, dilateRadius);
                            // SrcIn with white keeps each pixel's alpha but makes its color white,
                            // giving a widened white silhouette.
                            outlinePaint.ColorFilter = SKColorFilter.CreateBlendMode(SKColors.White, SKBlendMode.SrcIn);
                            canvas.DrawBitmap(MovingBitmap, 0, 0, outlinePaint);
                        }

                        // Mask out the original shape
                        using (var maskPaint = new SKPaint { BlendMode = SKBlendMode.DstOut })
                        {
                            // DstOut removes the layer wherever the bitmap is opaque, leaving only
                            // a ring about 2 pixels wide around the shape.
                            canvas.DrawBitmap(MovingBitmap, 0, 0, maskPaint);
                        }
                        
                        // Overlay shader
                        using (var shaderPaint = new SKPaint { BlendMode = SKBlendMode.SrcIn })
                        {
                            float windowSize = 10.0f / (ZoomRatio * MovingScale);
                            var colors = new[] { SKColors.White, SKColors.White, SKColors.Black, SKColors.Black };
                            // The hard stops at 0.5 make sharp diagonal white and black bands,
                            // repeated every windowSize along both axes.
                            var pos = new[] { 0f, 0.5f, 0.5f, 1f };
                            // Shift the stripes by the animated dash offset
                            var matrix = SKMatrix.CreateTranslation(_dashOffset / MovingScale, _dashOffset / MovingScale);
                            shaderPaint.Shader = SKShader.CreateLinearGradient(
                                new SKPoint(0, 0), new SKPoint(windowSize, windowSize), 
                                colors, pos, SKShaderTileMode.Repeat, matrix);
                            canvas.DrawRect(0, 0, MovingBitmap.Width, MovingBitmap.Height, shaderPaint);
                        }

                        canvas.Restore(); // Merge layer
                    }

                    canvas.Restore(); // Restore transformed state
                }
            }

            using var selectionPaint = new SKPaint
            {
                Color = SKColors.Blue.WithAlpha(100),
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 2f / ZoomRatio
            };

            if (Selection.HasValue)
            {
                var rect = Selection.Value;
                canvas.DrawRect((float)rect.X, (float)rect.Y, (float)rect.Width, (float)rect.Height, selectionPaint);
            }
            // Needs at least two points. The path is drawn open; it looks closed only because
            // OnMouseUp appends the first point.
            if (SelectionPath != null && SelectionPath.Length > 1)
            {
                using var path = new SKPath();
                path.MoveTo((float)SelectionPath[0].X, (float)SelectionPath[0].Y);
                for (int i = 1; i < SelectionPath.Length; i++)
                {
                    path.LineTo((float)SelectionPath[i].X, (float)SelectionPath[i].Y);
                }
                canvas.DrawPath(path, selectionPaint);
            }

            canvas.Restore();
        }
        else
        {
            _caretTimer?.Stop();
            _caretTimer = null;
        }
    }

    private void OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Each notch scales by 1.1 or 0.9, so the two do not cancel: zoom 1 goes up to 1.1, then
        // down to 0.99.
        float zoomFactor = e.Delta > 0 ? 1.1f : 0.9f;
        // Setting ZoomRatio triggers OnZoomRatioChanged → centers on canvas
        ZoomRatio *= zoomFactor;
    }

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        _lastMousePos = e.GetPosition(this);
        _mouseDownPos = _lastMousePos;

        // Annotate and perspective Distort handle the click and return before capture, so no drag
        // follows these clicks.
        if (ActiveTool == "Annotate")
        {
            AnnotatePosition = new Point((_mouseDownPos.X - _offset.X) / ZoomRatio, (_mouseDownPos.Y - _offset.Y) / ZoomRatio);
            return;
        }

        if (ActiveTool == "Distort" && DataContext is MainViewModel vm && vm.DistortMode == "Perspective")
        {
            // Clicks after the fourth point are ignored.
            if (vm.DistortPoints.Count < 4)
            {
                var imgPt = new Point((_mouseDownPos.X - _offset.X) / ZoomRatio, (_mouseDownPos.Y - _offset.Y) / ZoomRatio);
                vm.DistortPoints.Add(imgPt);
                InvalidateVisual();
            }
            return;
        }

        _mouseDownPos = _lastMousePos;
        // Only a successful capture enables drag handling in OnMouseMove.
        _isMouseCaptured = CaptureMouse();

        // If the user clicks inside a floating object (in Move/Insert/Add tool), drag the object
        if (SelectionMode != "Pan" && (ActiveTool == "Move" || ActiveTool == "Insert" || ActiveTool == "Add") && MovingBitmap != null)
        {
            var imgPt = new Point((_mouseDownPos.X - _offset.X) / ZoomRatio, (_mouseDownPos.Y - _offset.Y) / ZoomRatio);
            float moveW = MovingBitmap.Width * MovingScale;
            float moveH = MovingBitmap.Height * MovingScale;
            var bounds = new Rect(MovingOffset.X, MovingOffset.Y, moveW, moveH);
            
            if (bounds.Contains(imgPt))
            {
                _isDraggingObject = true;
                _dragStartOffset = MovingOffset;
                return;
            }
        }

        // If freehand mode, start path capture
        if (SelectionMode == "Freehand" 
            && (ActiveTool == "Blur" || ActiveTool == "Move" || ActiveTool == "Brightness" 
                || ActiveTool == "Cutout" || ActiveTool == "Erase" || ActiveTool == "Crop" || ActiveTool == "Add"))
        {
            _currentPath = new List<Point>();
            var imgPt = new Point((_mouseDownPos.X - _offset.X) / ZoomRatio, (_mouseDownPos.Y - _offset.Y) / ZoomRatio);
            _currentPath.Add(imgPt);
            // A new array on each update is a different value for the property, so the change
            // callback repaints.
            SelectionPath = _currentPath.ToArray();
            Selection = null;
        }
    }

    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Releasing always ends the drag and capture, whichever branch the press took.
        _isMouseCaptured = false;
        ReleaseMouseCapture();
        _isDraggingObject = false;

        if (SelectionMode == "Freehand" && _currentPath != null)
        {
            // Only paths with more than two points get closed. A two-point path stays a single
            // line, and a single point is never drawn.
            if (_currentPath.Count > 2)
            {
                _currentPath.Add(_currentPath[0]); // close path automatically
                SelectionPath = _currentPath.ToArray();
            }
            _currentPath = null;
        }
    }

    private bool _isDraggingObject;
    private Point _dragStartOffset;

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        var currentPos = e.GetPosition(this);

        // Branch order matters: an object drag wins, then freehand, then panning, and only then a
        // rectangle.
        if (e.LeftButton == MouseButtonState.Pressed && _isMouseCaptured)
        {
            if (_isDraggingObject)
            {
                // Measured from the press position and the offset at press time, so the position
                // does not drift over many moves. Example: at zoom 2, moving 40 pixels right gives
                // dx = 20 image pixels.
                double dx = (currentPos.X - _mouseDownPos.X) / ZoomRatio;
                double dy = (currentPos.Y - _mouseDownPos.Y) / ZoomRatio;
                MovingOffset = new Point(_dragStartOffset.X + dx, _dragStartOffset.Y + dy);
            }
            else if (SelectionMode == "Freehand" && _currentPath != null
                && (ActiveTool == "Blur" || ActiveTool == "Move" || ActiveTool == "Brightness" 
                    || ActiveTool == "Cutout" || ActiveTool == "Erase" || ActiveTool == "Crop" || ActiveTool == "Add"))
            {
                var imgPt = new Point((currentPos.X - _offset.X) / ZoomRatio, (currentPos.Y - _offset.Y) / ZoomRatio);
                _currentPath.Add(imgPt);
                SelectionPath = _currentPath.ToArray();
            }
            else if (SelectionMode == "Pan" || (!Keyboard.IsKeyDown(Key.LeftShift) && ActiveTool != "Crop" && ActiveTool != "Cutout" && ActiveTool != "Erase" && ActiveTool != "Blur" && ActiveTool != "Move" && ActiveTool != "Insert" && ActiveTool != "Brightness" && ActiveTool != "Add"))
            {
                // Pan mode, or a plain drag with a tool that does not select regions
                _offset.X += (float)(currentPos.X - _lastMousePos.X);
                _offset.Y += (float)(currentPos.Y - _lastMousePos.Y);
                InvalidateVisual();
            }
            else
            {
                double startX = (_mouseDownPos.X - _offset.X) / ZoomRatio;
                double startY = (_mouseDownPos.Y - _offset.Y) / ZoomRatio;
                double currentX = (currentPos.X - _offset.X) / ZoomRatio;
                double currentY = (currentPos.Y - _offset.Y) / ZoomRatio;

                // Shift constrains to square
                double w = currentX - startX;
                double h = currentY - startY;
                if (Keyboard.IsKeyDown(Key.LeftShift))
                {
                    // Both sides take the larger magnitude and keep their signs: w 30 and h -10
                    // become 30 and -30. A side that is exactly zero stays zero, because Math.Sign
                    // returns 0.
                    double sz = Math.Max(Math.Abs(w), Math.Abs(h));
                    w = Math.Sign(w) * sz;
                    h = Math.Sign(h) * sz;
                }

                // Normalizes drags up or to the left. Example: startX 100 with w -30 gives x 70
                // and width 30.
                double x = w < 0 ? startX + w : startX;
                double y = h < 0 ? startY + h : startY;
                double width = Math.Abs(w);
                double height = Math.Abs(h);

                Selection = new Rect(x, y, width, height);
                SelectionPath = null;
            }
        }

        // Updated on every move, with or without a button, so the first pan step after a press is
        // measured from the latest position.
        _lastMousePos = currentPos;
    }

    public void ClearSelection()
    {
        Selection = null;
        SelectionPath = null;
    }
}
