/*
 * Acts as the WPF view model for a single-image editor. It holds the edited bitmap through a
 * HistoryManager, exposes every tool setting as a bindable property, and turns commands into new
 * history steps. Most commands read CurrentImage, run an ImageProcessor or ModelManager call, and
 * push the result with the current EXIF profile. The history's change of Current then flows back
 * into CurrentImage, the histogram and the reset adjustment sliders. Slider setters call
 * UpdatePreview, which renders a cancellable live preview on a pool thread for a few tools;
 * PreviewCommand renders the others on request. The long jobs share one IsProcessing flag and one
 * _processingCts token, and floating objects wait in the Moving properties until ApplyMoveCommand
 * composites them.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using AIImageFix.Core;
using AIImageFix.Inference;
using SkiaSharp;
using System.IO;
using System.Windows.Media.Imaging;
using ImageMagick;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using TextAlignment = ImageMagick.TextAlignment;

namespace AIImageFix;

/// <summary>
/// Property setters notify through OnPropertyChanged from ViewModelBase, and many also call
/// UpdatePreview, so assigning a value can start background work. Commands are built in the
/// constructor as RelayCommand lambdas that capture this instance, so each one reads property
/// values at the moment it runs, not when it was created. Several of those lambdas read Selection,
/// SelectionPath and model settings from inside Task.Run, while bound setters run on the UI thread.
/// </summary>
public class MainViewModel : ViewModelBase
{
    /// <summary>
    /// The undo stack holds every applied edit: commands that change the picture end in Push, and
    /// load and paste call Reset. The constructor subscribes to its PropertyChanged event, and a
    /// change of Current is what updates CurrentImage, the histogram and the adjustment sliders, so
    /// commands do not assign the image themselves after an edit.
    /// </summary>
    private readonly HistoryManager _history = new HistoryManager();
    public HistoryManager History => _history;

    /// <summary>
    /// Built once in the constructor from the Models and engines folders under the app-data path.
    /// The AI paths call its mask, repair, 3D blur, background removal, upscale and deblur methods,
    /// mostly from pool threads, and pass the token from _processingCts so CancelCommand can stop a
    /// running job.
    /// </summary>
    private readonly ModelManager _modelManager;
    /// <summary>
    /// Holds the same bitmap as the history's Current. The history handler writes this field
    /// directly, while the CurrentImage setter also clears selection and cutout state when used.
    /// </summary>
    private SKBitmap? _currentImage;
    private string _activeTool = "Crop";
    private string _downloadStatus = "Initializing...";
    private double _downloadProgress;
    private bool _isDownloading;
    private bool _isProcessing;
    private string? _processingMessage;
    private float _splitPosition = 1.0f;
    private float _zoomRatio = 1.0f;
    private bool _isCutoutActive;
    private bool _isSmartSelect = true;
    private string _selectionMode = "Rectangle";
    private string _moveMethod = "AI";
    private string _eraseMethod = "AI";
    /// <summary>
    /// Rectangle and freehand path selections are stored side by side. Most mask builders test the
    /// rectangle first, so a path counts only while Selection is null; Cutout differs, narrowing
    /// its subject mask by the path whenever one is set.
    /// </summary>
    private Rect? _selection;
    private Point[]? _selectionPath;
    /// <summary>
    /// The preview bitmap is owned here. Its setter disposes the bitmap it replaces, so code that
    /// hands a bitmap to PreviewImage must not keep using or disposing it afterwards.
    /// </summary>
    private SKBitmap? _previewImage;
    private long[]? _histogramData;
    /// <summary>
    /// The floating object for Move, Insert and Add. MovingOffset is its top-left in image pixels
    /// and MovingScale its size factor; ApplyMoveCommand draws it with these two values onto the
    /// base image.
    /// </summary>
    private SKBitmap? _movingBitmap;
    private Point _movingOffset;
    private float _movingScale = 1.0f;
    /// <summary>
    /// Full-size Alpha8 mask of the pixels an object was lifted from. Only PickUp and FindObject
    /// create it; Insert and Add leave it null, and ApplyMoveCommand uses that null to skip filling
    /// or repairing a hole.
    /// </summary>
    private SKBitmap? _movingSourceMask;
    /// <summary>
    /// A copy of the whole image taken in the Cutout tool. The Insert tool refuses to start without
    /// it, and PasteFromCutoutCommand floats a further copy so this one stays available for more
    /// inserts.
    /// </summary>
    private SKBitmap? _cutoutMemory;
    /// <summary>
    /// Lower-case extension of the last opened file, or ".png" after a paste. SaveFileAs maps it to
    /// the preselected format in the save dialog.
    /// </summary>
    private string? _loadedExtension;
    private float _rotationAngle;
    private string _gpuDisplayName = "Detecting GPU...";
    private float _blurAmount = 5.0f;
    private float _blurFeather;
    private float _brightnessFeather;
    private bool _isSmartSelectBlur;
    private bool _is3DBlur;
    private float _focusDepth = 0.5f;
    private float _dof = 0.2f;
    private ResizeMethod _resizeMethod;
    private float _resizeValue = 50.0f;
    private bool _isResizePercentage = true;
    private float _colourBrightness = 100.0f;
    private float _colourSaturation = 100.0f;
    private float _colourHue = 100.0f;
    private float _contrastAmount = 3.0f;
    private float _contrastMidpoint = 50.0f;
    private float _brightnessAmount = 0.0f;
    private float _denoiseThreshold = 10.0f;
    private float _denoiseSoftness = 0.5f;
    private string _annotateText = "Sample Text";
    private Gravity _annotateGravity = Gravity.Center;
    private int _annotateXOffset;
    private int _annotateYOffset;
    /// <summary>
    /// Stays null when ImageMagick reports no fonts; the annotate calls then pass an empty string
    /// instead.
    /// </summary>
    private string? _annotateFont = null;
    private double _annotatePointSize = 72.0;
    private string? _annotateFontFamily = null;
    private TextAlignment _annotateAlignment = TextAlignment.Left;
    private double _annotateKerning = 0.0;
    private double _annotateInterlineSpacing = 0.0;
    private double _annotateInterwordSpacing = 0.0;
    private SKColor _annotateFillColor = SKColors.Black;
    private SKColor _annotateStrokeColor = SKColors.Transparent;
    private double _annotateStrokeWidth = 1.0;
    private SKColor _annotateUnderColor = SKColors.Transparent;
    private double _annotateRotation = 0.0;
    private double _annotateSkewX = 0.0;
    private double _annotateSkewY = 0.0;
    private double _annotateWrapWidth = 0.0;
    private bool _annotateDropShadowEnabled = false;
    private int _annotateDropShadowSize = 5;
    private double _annotateDropShadowBlur = 3.0;
    private double _annotateDropShadowTransparency = 50.0;
    private SKColor _annotateDropShadowColor = SKColors.Black;
    /// <summary>
    /// Used as the annotation's top-left offset, since both render paths fix the gravity to
    /// Northwest. Load and paste set it to the image centre; while it is null the text is drawn at
    /// 0,0.
    /// </summary>
    private Point? _annotatePosition = null;

    private SharpenMethod _sharpenMethod;
    private float _sharpenStrength = 1.0f;
    private double _sharpenRadius = 0.0;
    private double _sharpenSigma = 1.0;
    private double _sharpenThreshold = 0.05;
    private int _upscaleScale = 4;

    private int _canvasWidth;
    private int _canvasHeight;
    private int _canvasMarginTop;
    private int _canvasMarginBottom;
    private int _canvasMarginLeft;
    private int _canvasMarginRight;
    private bool _canvasCentreH = true;
    private bool _canvasCentreV = true;
    private SKColor _canvasColor = SKColors.White;
    private string _distortMode = "Perspective";
    /// <summary>
    /// The distortion points are replaced with a new collection rather than cleared, both after a
    /// perspective push and on every tool switch, so the DistortPoints setter notifies bindings of
    /// the new instance.
    /// </summary>
    private ObservableCollection<Point> _distortPoints = new();
    /// <summary>
    /// Token for the live preview only. Keeping it apart from _processingCts means a slider move
    /// cancels a pending preview render without touching an applied command that is still running.
    /// </summary>
    private System.Threading.CancellationTokenSource? _previewCts;
    /// <summary>
    /// Token source of the running background job. Each long command creates one before starting
    /// and disposes and nulls it in its finally block, and CancelCommand cancels whichever is
    /// current. The IsProcessing checks in those commands keep a second job from replacing the
    /// source while one runs.
    /// </summary>
    private System.Threading.CancellationTokenSource? _processingCts;
    private double _lensDistortionAmount;

    private string? _currentFilePath;
    /// <summary>
    /// Null after a load or paste and set by Save As. SaveFile reads it to choose between writing
    /// directly and showing the save dialog.
    /// </summary>
    public string? CurrentFilePath
    {
        get => _currentFilePath;
        set { _currentFilePath = value; OnPropertyChanged(nameof(CurrentFilePath)); }
    }

    public string GpuDisplayName
    {
        get => _gpuDisplayName;
        set { _gpuDisplayName = value; OnPropertyChanged(nameof(GpuDisplayName)); }
    }

    /// <summary>
    /// Notifies IsMoving too, because that property is computed from this one. The setter does not
    /// free the previous bitmap; callers run ClearMovingState first, which disposes it, before
    /// assigning a new object.
    /// </summary>
    public SKBitmap? MovingBitmap
    {
        get => _movingBitmap;
        set { _movingBitmap = value; OnPropertyChanged(nameof(MovingBitmap)); OnPropertyChanged(nameof(IsMoving)); }
    }

    public Point MovingOffset
    {
        get => _movingOffset;
        set { _movingOffset = value; OnPropertyChanged(nameof(MovingOffset)); }
    }

    public float MovingScale
    {
        get => _movingScale;
        set { _movingScale = value; OnPropertyChanged(nameof(MovingScale)); }
    }

    public bool IsMoving => MovingBitmap != null;

    /// <summary>
    /// Like MovingBitmap, the setter only stores and notifies; CopyForInsertCommand disposes the
    /// old cutout itself before assigning the new copy.
    /// </summary>
    public SKBitmap? CutoutMemory
    {
        get => _cutoutMemory;
        set { _cutoutMemory = value; OnPropertyChanged(nameof(CutoutMemory)); }
    }

    public bool IsSmartSelect
    {
        get => _isSmartSelect;
        set { _isSmartSelect = value; OnPropertyChanged(nameof(IsSmartSelect)); }
    }

    /// <summary>
    /// Commands turn this rectangle into pixels by truncating left, top, right and bottom to int
    /// and intersecting with the image bounds, so parts outside the picture are dropped rather than
    /// rejected.
    /// </summary>
    public Rect? Selection
    {
        get => _selection;
        set
        {
            // Unchanged values return early, so re-setting the same selection does not restart the
            // preview.
            if (_selection == value) return;
            _selection = value;
            OnPropertyChanged(nameof(Selection));
            UpdatePreview();
        }
    }

    /// <summary>
    /// The equality test compares array references, so a new array with identical points still
    /// notifies and refreshes the preview. Commands treat a path of fewer than three points as no
    /// selection at all.
    /// </summary>
    public Point[]? SelectionPath
    {
        get => _selectionPath;
        set
        {
            if (_selectionPath == value) return;
            _selectionPath = value;
            OnPropertyChanged(nameof(SelectionPath));
            UpdatePreview();
        }
    }

    public string SelectionMode
    {
        get => _selectionMode;
        set
        {
            if (_selectionMode == value) return;
            _selectionMode = value;
            OnPropertyChanged(nameof(SelectionMode));
            UpdatePreview();
        }
    }

    /// <summary>
    /// Read on a pool thread inside ApplyMoveCommand. Only "Simple" together with the Move tool
    /// fills the vacated area with the canvas colour; any other value sends the hole to the model's
    /// Repair. No preview depends on it, so the setter only notifies.
    /// </summary>
    public string MoveMethod
    {
        get => _moveMethod;
        set { _moveMethod = value; OnPropertyChanged(nameof(MoveMethod)); }
    }

    /// <summary>
    /// In the Erase branch of AiCommand, "Simple" clears the selection to the canvas colour, while
    /// any other value builds a mask and runs the model repair. The value is copied before the
    /// background task starts, so a change during the run has no effect on it.
    /// </summary>
    public string EraseMethod
    {
        get => _eraseMethod;
        set
        {
            if (_eraseMethod == value) return;
            _eraseMethod = value;
            OnPropertyChanged(nameof(EraseMethod));
            UpdatePreview();
        }
    }
    
    /// <summary>
    /// Rendered by UpdatePreview and PreviewCommand and cleared by the apply commands once their
    /// result is pushed; clearing disposes the bitmap through the logic below.
    /// </summary>
    public SKBitmap? PreviewImage
    {
        get => _previewImage;
        set 
        { 
            // The old reference is kept aside because disposal must wait until the new value has
            // been published and the histogram recomputed from it.
            var oldPreview = _previewImage;
            _previewImage = value; 
            OnPropertyChanged(nameof(PreviewImage));
            // Each preview change recomputes the histogram, because the histogram prefers the
            // preview when one exists.
            UpdateHistogram();
            // A preview bitmap is rendered for this property alone, so the one replaced is freed
            // once the bindings hold the new one.
            if (oldPreview != value) oldPreview?.Dispose();
        }
    }

    /// <summary>
    /// Counts returned by ImageProcessor.GetHistogram for the preview or the current image, or null
    /// when neither exists.
    /// </summary>
    public long[]? HistogramData
    {
        get => _histogramData;
        set { _histogramData = value; OnPropertyChanged(nameof(HistogramData)); }
    }

    public float SplitPosition
    {
        get => _splitPosition;
        set { _splitPosition = value; OnPropertyChanged(nameof(SplitPosition)); }
    }

    /// <summary>
    /// Passed unchanged to ModelManager.UpscaleAsync; it starts at 4.
    /// </summary>
    public int UpscaleScale
    {
        get => _upscaleScale;
        set { _upscaleScale = value; OnPropertyChanged(nameof(UpscaleScale)); }
    }

    /// <summary>
    /// Width, height, the four margins and the two centre flags form one linked set. After this
    /// setter runs, width equals image width plus the left and right margins: in centred mode both
    /// margins are recomputed, otherwise only the right one. A null image counts as width 0, so the
    /// margins then split the canvas width itself.
    /// </summary>
    public int CanvasWidth
    {
        get => _canvasWidth;
        set
        {
            _canvasWidth = value;
            if (CanvasCentreH)
            {
                // Centred mode splits the extra width, with integer division giving the odd pixel
                // to the right. Example: canvas 1001, image 800, diff 201 gives left 100, right
                // 101. A smaller canvas gives negative margins, e.g. diff -201 gives left -100,
                // right -101.
                int diff = _canvasWidth - (CurrentImage?.Width ?? 0);
                _canvasMarginLeft = diff / 2;
                _canvasMarginRight = diff - _canvasMarginLeft;
                OnPropertyChanged(nameof(CanvasMarginLeft));
                OnPropertyChanged(nameof(CanvasMarginRight));
            }
            else
            {
                // Uncentred mode keeps the left margin the user set and lets the right margin
                // absorb the change. Example: canvas 1000, image 800, left 50 gives right 150.
                _canvasMarginRight = _canvasWidth - (CurrentImage?.Width ?? 0) - _canvasMarginLeft;
                OnPropertyChanged(nameof(CanvasMarginRight));
            }
            OnPropertyChanged(nameof(CanvasWidth));
        }
    }

    /// <summary>
    /// Vertical counterpart of CanvasWidth, using CanvasCentreV with the top and bottom margins.
    /// After it runs, height equals image height plus both vertical margins.
    /// </summary>
    public int CanvasHeight
    {
        get => _canvasHeight;
        set
        {
            _canvasHeight = value;
            if (CanvasCentreV)
            {
                // Same split as the width. Canvas 601 with image 400 gives top 100, bottom 101.
                int diff = _canvasHeight - (CurrentImage?.Height ?? 0);
                _canvasMarginTop = diff / 2;
                _canvasMarginBottom = diff - _canvasMarginTop;
                OnPropertyChanged(nameof(CanvasMarginTop));
                OnPropertyChanged(nameof(CanvasMarginBottom));
            }
            else
            {
                // Top stays fixed and bottom takes up the difference.
                _canvasMarginBottom = _canvasHeight - (CurrentImage?.Height ?? 0) - _canvasMarginTop;
                OnPropertyChanged(nameof(CanvasMarginBottom));
            }
            OnPropertyChanged(nameof(CanvasHeight));
        }
    }

    /// <summary>
    /// Changes only the flag and, when turned on, the horizontal margins; CanvasWidth stays as it
    /// was, so the width already entered is kept and redistributed around the image.
    /// </summary>
    public bool CanvasCentreH
    {
        get => _canvasCentreH;
        set
        {
            _canvasCentreH = value;
            if (value)
            {
                // Switching centring on re-splits the current canvas width. Switching it off keeps
                // the margins as they are.
                int diff = _canvasWidth - (CurrentImage?.Width ?? 0);
                _canvasMarginLeft = diff / 2;
                _canvasMarginRight = diff - _canvasMarginLeft;
                OnPropertyChanged(nameof(CanvasMarginLeft));
                OnPropertyChanged(nameof(CanvasMarginRight));
            }
            OnPropertyChanged(nameof(CanvasCentreH));
        }
    }

    /// <summary>
    /// Vertical counterpart of CanvasCentreH. Example: a canvas height of 500 with a 400 pixel
    /// image gives top 50 and bottom 50 when centring is switched on.
    /// </summary>
    public bool CanvasCentreV
    {
        get => _canvasCentreV;
        set
        {
            _canvasCentreV = value;
            if (value)
            {
                int diff = _canvasHeight - (CurrentImage?.Height ?? 0);
                _canvasMarginTop = diff / 2;
                _canvasMarginBottom = diff - _canvasMarginTop;
                OnPropertyChanged(nameof(CanvasMarginTop));
                OnPropertyChanged(nameof(CanvasMarginBottom));
            }
            OnPropertyChanged(nameof(CanvasCentreV));
        }
    }

    /// <summary>
    /// In centred mode the edit is stored as is and the height is left alone; the next CanvasHeight
    /// or CanvasCentreV write recomputes both vertical margins over it.
    /// </summary>
    public int CanvasMarginTop
    {
        get => _canvasMarginTop;
        set
        {
            _canvasMarginTop = value;
            if (!CanvasCentreV)
            {
                // When not centred, a margin edit resizes the canvas instead, so height always
                // equals image height plus both margins. Example: 400 + 20 + 30 = 450.
                _canvasHeight = (CurrentImage?.Height ?? 0) + _canvasMarginTop + _canvasMarginBottom;
                OnPropertyChanged(nameof(CanvasHeight));
            }
            OnPropertyChanged(nameof(CanvasMarginTop));
        }
    }

    /// <summary>
    /// Same rule as the top margin: uncentred edits rebuild the height from the image height and
    /// both vertical margins, while centred ones store the value only.
    /// </summary>
    public int CanvasMarginBottom
    {
        get => _canvasMarginBottom;
        set
        {
            _canvasMarginBottom = value;
            if (!CanvasCentreV)
            {
                _canvasHeight = (CurrentImage?.Height ?? 0) + _canvasMarginTop + _canvasMarginBottom;
                OnPropertyChanged(nameof(CanvasHeight));
            }
            OnPropertyChanged(nameof(CanvasMarginBottom));
        }
    }

    /// <summary>
    /// In centred mode the left margin is stored without touching the width, and the next
    /// CanvasWidth or CanvasCentreH write replaces it with the centred split.
    /// </summary>
    public int CanvasMarginLeft
    {
        get => _canvasMarginLeft;
        set
        {
            _canvasMarginLeft = value;
            if (!CanvasCentreH)
            {
                // Width follows the margins the same way. Image 800 with left 10 and right 40
                // gives 850.
                _canvasWidth = (CurrentImage?.Width ?? 0) + _canvasMarginLeft + _canvasMarginRight;
                OnPropertyChanged(nameof(CanvasWidth));
            }
            OnPropertyChanged(nameof(CanvasMarginLeft));
        }
    }

    /// <summary>
    /// Mirrors the left margin: uncentred edits rebuild the width, so raising the right margin from
    /// 0 to 25 on an 800 pixel image with left 0 gives a width of 825.
    /// </summary>
    public int CanvasMarginRight
    {
        get => _canvasMarginRight;
        set
        {
            _canvasMarginRight = value;
            if (!CanvasCentreH)
            {
                _canvasWidth = (CurrentImage?.Width ?? 0) + _canvasMarginLeft + _canvasMarginRight;
                OnPropertyChanged(nameof(CanvasWidth));
            }
            OnPropertyChanged(nameof(CanvasMarginRight));
        }
    }

    /// <summary>
    /// Background colour shared by canvas resize, rotate, the Simple move and erase fills, and the
    /// JPEG flattening in SaveToPath. Setting it also notifies CanvasColorMedia so a WPF colour
    /// control bound to that property refreshes.
    /// </summary>
    public SKColor CanvasColor
    {
        get => _canvasColor;
        set { _canvasColor = value; OnPropertyChanged(nameof(CanvasColor)); OnPropertyChanged(nameof(CanvasColorMedia)); }
    }

    /// <summary>
    /// Bridges SkiaSharp and WPF colours. FromArgb takes alpha first, while the SKColor constructor
    /// takes red, green, blue and then alpha, so the byte order differs between the getter and the
    /// setter.
    /// </summary>
    public Color? CanvasColorMedia
    {
        get => Color.FromArgb(_canvasColor.Alpha, _canvasColor.Red, _canvasColor.Green, _canvasColor.Blue);
        set
        {
            // A null colour from the picker falls back to white.
            var c = value ?? Colors.White;
            CanvasColor = new SKColor(c.R, c.G, c.B, c.A);
        }
    }

    /// <summary>
    /// The three colour values are neutral at 100, the value ResetAdjustmentParameters restores
    /// after each history change. They go unchanged to ImageProcessor.Modulate in both the live
    /// preview and ColourCommand.
    /// </summary>
    public float ColourBrightness
    {
        get => _colourBrightness;
        set
        {
            if (_colourBrightness == value) return;
            _colourBrightness = value;
            OnPropertyChanged(nameof(ColourBrightness));
            UpdatePreview();
        }
    }

    public float ColourSaturation
    {
        get => _colourSaturation;
        set
        {
            if (_colourSaturation == value) return;
            _colourSaturation = value;
            OnPropertyChanged(nameof(ColourSaturation));
            UpdatePreview();
        }
    }

    public float ColourHue
    {
        get => _colourHue;
        set
        {
            if (_colourHue == value) return;
            _colourHue = value;
            OnPropertyChanged(nameof(ColourHue));
            UpdatePreview();
        }
    }

    /// <summary>
    /// Neutral at 0. The preview and apply paths both divide it by 100 before AdjustBrightness, so
    /// a slider value of 40 reaches the processor as 0.4.
    /// </summary>
    public float BrightnessAmount
    {
        get => _brightnessAmount;
        set
        {
            if (_brightnessAmount == value) return;
            _brightnessAmount = value;
            OnPropertyChanged(nameof(BrightnessAmount));
            UpdatePreview();
        }
    }

    /// <summary>
    /// Starts and resets at 3, with the midpoint at 50; both values reach ImageProcessor.Contrast
    /// unchanged in preview and apply.
    /// </summary>
    public float ContrastAmount
    {
        get => _contrastAmount;
        set
        {
            if (_contrastAmount == value) return;
            _contrastAmount = value;
            OnPropertyChanged(nameof(ContrastAmount));
            UpdatePreview();
        }
    }

    public float ContrastMidpoint
    {
        get => _contrastMidpoint;
        set
        {
            if (_contrastMidpoint == value) return;
            _contrastMidpoint = value;
            OnPropertyChanged(nameof(ContrastMidpoint));
            UpdatePreview();
        }
    }

    /// <summary>
    /// Denoise is one of the tools for which UpdatePreview only clears the preview, so changing
    /// these values drops any preview on screen; a new one is drawn through PreviewCommand with the
    /// "Denoise" parameter.
    /// </summary>
    public float DenoiseThreshold
    {
        get => _denoiseThreshold;
        set
        {
            if (_denoiseThreshold == value) return;
            _denoiseThreshold = value;
            OnPropertyChanged(nameof(DenoiseThreshold));
            UpdatePreview();
        }
    }

    public float DenoiseSoftness
    {
        get => _denoiseSoftness;
        set
        {
            if (_denoiseSoftness == value) return;
            _denoiseSoftness = value;
            OnPropertyChanged(nameof(DenoiseSoftness));
            UpdatePreview();
        }
    }

    /// <summary>
    /// The annotation setters skip the equality check used by the adjustment sliders, so every
    /// assignment, even of the same text, calls UpdatePreview. A render starts only while Annotate
    /// is the active tool; otherwise the preview is just cleared.
    /// </summary>
    public string AnnotateText
    {
        get => _annotateText;
        set { _annotateText = value; OnPropertyChanged(nameof(AnnotateText)); UpdatePreview(); }
    }

    public Gravity AnnotateGravity
    {
        get => _annotateGravity;
        set { _annotateGravity = value; OnPropertyChanged(nameof(AnnotateGravity)); UpdatePreview(); }
    }

    public int AnnotateXOffset
    {
        get => _annotateXOffset;
        set { _annotateXOffset = value; OnPropertyChanged(nameof(AnnotateXOffset)); UpdatePreview(); }
    }

    public int AnnotateYOffset
    {
        get => _annotateYOffset;
        set { _annotateYOffset = value; OnPropertyChanged(nameof(AnnotateYOffset)); UpdatePreview(); }
    }

    /// <summary>
    /// A null font reaches ImageMagick as an empty string in both the preview and AnnotateCommand.
    /// </summary>
    public string? AnnotateFont
    {
        get => _annotateFont;
        set { _annotateFont = value; OnPropertyChanged(nameof(AnnotateFont)); UpdatePreview(); }
    }

    public double AnnotatePointSize
    {
        get => _annotatePointSize;
        set { _annotatePointSize = value; OnPropertyChanged(nameof(AnnotatePointSize)); UpdatePreview(); }
    }

    public string? AnnotateFontFamily
    {
        get => _annotateFontFamily;
        set { _annotateFontFamily = value; OnPropertyChanged(nameof(AnnotateFontFamily)); UpdatePreview(); }
    }

    public TextAlignment AnnotateAlignment
    {
        get => _annotateAlignment;
        set { _annotateAlignment = value; OnPropertyChanged(nameof(AnnotateAlignment)); UpdatePreview(); }
    }

    public double AnnotateKerning
    {
        get => _annotateKerning;
        set { _annotateKerning = value; OnPropertyChanged(nameof(AnnotateKerning)); UpdatePreview(); }
    }

    public double AnnotateInterlineSpacing
    {
        get => _annotateInterlineSpacing;
        set { _annotateInterlineSpacing = value; OnPropertyChanged(nameof(AnnotateInterlineSpacing)); UpdatePreview(); }
    }

    public double AnnotateInterwordSpacing
    {
        get => _annotateInterwordSpacing;
        set { _annotateInterwordSpacing = value; OnPropertyChanged(nameof(AnnotateInterwordSpacing)); UpdatePreview(); }
    }

    /// <summary>
    /// Each SKColor annotation property notifies its Media twin, and each twin's setter converts
    /// back and assigns here, so a change from either side ends in one notification pair and one
    /// UpdatePreview.
    /// </summary>
    public SKColor AnnotateFillColor
    {
        get => _annotateFillColor;
        set
        {
            _annotateFillColor = value;
            OnPropertyChanged(nameof(AnnotateFillColor));
            OnPropertyChanged(nameof(AnnotateFillColorMedia));
            UpdatePreview();
        }
    }

    /// <summary>
    /// Non-nullable, unlike CanvasColorMedia, so PickColorCommand can assign the dialog's
    /// SelectedColor straight through it.
    /// </summary>
    public Color AnnotateFillColorMedia
    {
        get => Color.FromArgb(_annotateFillColor.Alpha, _annotateFillColor.Red, _annotateFillColor.Green, _annotateFillColor.Blue);
        set => AnnotateFillColor = new SKColor(value.R, value.G, value.B, value.A);
    }

    public SKColor AnnotateStrokeColor
    {
        get => _annotateStrokeColor;
        set
        {
            _annotateStrokeColor = value;
            OnPropertyChanged(nameof(AnnotateStrokeColor));
            OnPropertyChanged(nameof(AnnotateStrokeColorMedia));
            UpdatePreview();
        }
    }

    public Color AnnotateStrokeColorMedia
    {
        get => Color.FromArgb(_annotateStrokeColor.Alpha, _annotateStrokeColor.Red, _annotateStrokeColor.Green, _annotateStrokeColor.Blue);
        set => AnnotateStrokeColor = new SKColor(value.R, value.G, value.B, value.A);
    }

    public double AnnotateStrokeWidth
    {
        get => _annotateStrokeWidth;
        set { _annotateStrokeWidth = value; OnPropertyChanged(nameof(AnnotateStrokeWidth)); UpdatePreview(); }
    }

    public SKColor AnnotateUnderColor
    {
        get => _annotateUnderColor;
        set
        {
            _annotateUnderColor = value;
            OnPropertyChanged(nameof(AnnotateUnderColor));
            OnPropertyChanged(nameof(AnnotateUnderColorMedia));
            UpdatePreview();
        }
    }

    public Color AnnotateUnderColorMedia
    {
        get => Color.FromArgb(_annotateUnderColor.Alpha, _annotateUnderColor.Red, _annotateUnderColor.Green, _annotateUnderColor.Blue);
        set => AnnotateUnderColor = new SKColor(value.R, value.G, value.B, value.A);
    }

    public double AnnotateRotation
    {
        get => _annotateRotation;
        set { _annotateRotation = value; OnPropertyChanged(nameof(AnnotateRotation)); UpdatePreview(); }
    }

    public double AnnotateSkewX
    {
        get => _annotateSkewX;
        set { _annotateSkewX = value; OnPropertyChanged(nameof(AnnotateSkewX)); UpdatePreview(); }
    }

    public double AnnotateSkewY
    {
        get => _annotateSkewY;
        set { _annotateSkewY = value; OnPropertyChanged(nameof(AnnotateSkewY)); UpdatePreview(); }
    }

    public double AnnotateWrapWidth
    {
        get => _annotateWrapWidth;
        set { _annotateWrapWidth = value; OnPropertyChanged(nameof(AnnotateWrapWidth)); UpdatePreview(); }
    }

    /// <summary>
    /// Truncated to int when rendered, so a centre of 400.5 on an 801 pixel wide image draws from x
    /// 400.
    /// </summary>
    public Point? AnnotatePosition
    {
        get => _annotatePosition;
        set { _annotatePosition = value; OnPropertyChanged(nameof(AnnotatePosition)); UpdatePreview(); }
    }

    public bool AnnotateDropShadowEnabled
    {
        get => _annotateDropShadowEnabled;
        set { _annotateDropShadowEnabled = value; OnPropertyChanged(nameof(AnnotateDropShadowEnabled)); UpdatePreview(); }
    }

    public int AnnotateDropShadowSize
    {
        get => _annotateDropShadowSize;
        set { _annotateDropShadowSize = value; OnPropertyChanged(nameof(AnnotateDropShadowSize)); UpdatePreview(); }
    }

    public double AnnotateDropShadowBlur
    {
        get => _annotateDropShadowBlur;
        set { _annotateDropShadowBlur = value; OnPropertyChanged(nameof(AnnotateDropShadowBlur)); UpdatePreview(); }
    }

    public double AnnotateDropShadowTransparency
    {
        get => _annotateDropShadowTransparency;
        set { _annotateDropShadowTransparency = value; OnPropertyChanged(nameof(AnnotateDropShadowTransparency)); UpdatePreview(); }
    }

    public SKColor AnnotateDropShadowColor
    {
        get => _annotateDropShadowColor;
        set
        {
            _annotateDropShadowColor = value;
            OnPropertyChanged(nameof(AnnotateDropShadowColor));
            OnPropertyChanged(nameof(AnnotateDropShadowColorMedia));
            UpdatePreview();
        }
    }

    public Color AnnotateDropShadowColorMedia
    {
        get => Color.FromArgb(_annotateDropShadowColor.Alpha, _annotateDropShadowColor.Red, _annotateDropShadowColor.Green, _annotateDropShadowColor.Blue);
        set => AnnotateDropShadowColor = new SKColor(value.R, value.G, value.B, value.A);
    }

    /// <summary>
    /// Queried from ImageMagick on every read rather than cached; the constructor uses the same
    /// list to choose the starting font.
    /// </summary>
    public IEnumerable<string> AvailableFonts => MagickNET.FontNames;

    /// <summary>
    /// Sharpen values pass unchanged to ImageProcessor.Sharpen in both PreviewCommand and
    /// SharpenCommand. Their setters call UpdatePreview, but Sharpen is one of the tools that call
    /// only clears.
    /// </summary>
    public SharpenMethod SharpenMethod
    {
        get => _sharpenMethod;
        set
        {
            if (_sharpenMethod == value) return;
            _sharpenMethod = value;
            OnPropertyChanged(nameof(SharpenMethod));
            UpdatePreview();
        }
    }

    public float SharpenStrength
    {
        get => _sharpenStrength;
        set
        {
            if (_sharpenStrength == value) return;
            _sharpenStrength = value;
            OnPropertyChanged(nameof(SharpenStrength));
            UpdatePreview();
        }
    }

    public double SharpenRadius
    {
        get => _sharpenRadius;
        set
        {
            if (_sharpenRadius == value) return;
            _sharpenRadius = value;
            OnPropertyChanged(nameof(SharpenRadius));
            UpdatePreview();
        }
    }

    public double SharpenSigma
    {
        get => _sharpenSigma;
        set
        {
            if (_sharpenSigma == value) return;
            _sharpenSigma = value;
            OnPropertyChanged(nameof(SharpenSigma));
            UpdatePreview();
        }
    }

    public double SharpenThreshold
    {
        get => _sharpenThreshold;
        set
        {
            if (_sharpenThreshold == value) return;
            _sharpenThreshold = value;
            OnPropertyChanged(nameof(SharpenThreshold));
            UpdatePreview();
        }
    }

    /// <summary>
    /// Besides its own name, the setter notifies the integer and string views so every bound
    /// control follows the float value.
    /// </summary>
    public float RotationAngle
    {
        get => _rotationAngle;
        set
        {
            if (_rotationAngle == value) return;
            _rotationAngle = value;
            OnPropertyChanged(nameof(RotationAngle));
            OnPropertyChanged(nameof(RotationAngleInt));
            OnPropertyChanged(nameof(RotationAngleString));
            UpdatePreview();
        }
    }

    public string RotationAngleString
    {
        get => RotationAngle.ToString(CultureInfo.InvariantCulture);
        set
        {
            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed))
            {
                RotationAngle = parsed;
            }
            // Notifies even when parsing fails, so the text box reverts to the last valid angle.
            // Parsing uses the invariant culture, so "1.5" reads the same in every locale.
            OnPropertyChanged(nameof(RotationAngleString));
        }
    }

    public int RotationAngleInt
    {
        // Rounds halves away from zero. For example, 2.5 gives 3 and -2.5 gives -3.
        get => (int)Math.Round(RotationAngle, MidpointRounding.AwayFromZero);
        // Assigning an int stores it as the float angle and raises the same three notifications
        // through RotationAngle.
        set => RotationAngle = value;
    }

    public float BlurAmount
    {
        get => _blurAmount;
        set
        {
            if (_blurAmount == value) return;
            _blurAmount = value;
            OnPropertyChanged(nameof(BlurAmount));
            UpdatePreview();
        }
    }

    public float BlurFeather
    {
        get => _blurFeather;
        set
        {
            if (_blurFeather == value) return;
            _blurFeather = value;
            OnPropertyChanged(nameof(BlurFeather));
            UpdatePreview();
        }
    }

    public float BrightnessFeather
    {
        get => _brightnessFeather;
        set
        {
            if (_brightnessFeather == value) return;
            _brightnessFeather = value;
            OnPropertyChanged(nameof(BrightnessFeather));
            UpdatePreview();
        }
    }

    public bool IsSmartSelectBlur
    {
        get => _isSmartSelectBlur;
        set
        {
            _isSmartSelectBlur = value;
            // Smart select and 3D blur are mutually exclusive. Turning one on turns the other off,
            // while turning one off leaves the other unchanged.
            if (value) _is3DBlur = false;
            OnPropertyChanged(nameof(IsSmartSelectBlur));
            OnPropertyChanged(nameof(Is3DBlur));
            UpdatePreview();
        }
    }

    public bool Is3DBlur
    {
        get => _is3DBlur;
        set
        {
            _is3DBlur = value;
            if (value) _isSmartSelectBlur = false;
            OnPropertyChanged(nameof(Is3DBlur));
            OnPropertyChanged(nameof(IsSmartSelectBlur));
            UpdatePreview();
        }
    }

    /// <summary>
    /// FocusDepth and Dof are passed only to Apply3DBlur. They trigger UpdatePreview, but Blur is a
    /// tool whose live path merely clears the preview.
    /// </summary>
    public float FocusDepth
    {
        get => _focusDepth;
        set { _focusDepth = value; OnPropertyChanged(nameof(FocusDepth)); UpdatePreview(); }
    }

    public float Dof
    {
        get => _dof;
        set { _dof = value; OnPropertyChanged(nameof(Dof)); UpdatePreview(); }
    }

    /// <summary>
    /// Means a percentage when IsResizePercentage is true and a target width in pixels otherwise.
    /// Resize has no live preview, so these three setters only notify.
    /// </summary>
    public float ResizeValue
    {
        get => _resizeValue;
        set { _resizeValue = value; OnPropertyChanged(nameof(ResizeValue)); }
    }

    public bool IsResizePercentage
    {
        get => _isResizePercentage;
        set { _isResizePercentage = value; OnPropertyChanged(nameof(IsResizePercentage)); }
    }

    public ResizeMethod ResizeMethod
    {
        get => _resizeMethod;
        set { _resizeMethod = value; OnPropertyChanged(nameof(ResizeMethod)); }
    }

    public float ZoomRatio
    {
        get => _zoomRatio;
        set { _zoomRatio = value; OnPropertyChanged(nameof(ZoomRatio)); }
    }


    /// <summary>
    /// Cancels the token of the running background job, if one exists.
    /// </summary>
    public ICommand CancelCommand { get; }

    /// <summary>
    /// The history listener is attached first, the model download is started without waiting for
    /// it, and then every command is created, so commands are ready as soon as the view binds to
    /// them.
    /// </summary>
    public MainViewModel()
    {
        DiagnosticsManager.Log("MainViewModel initializing.");
        // The names are materialised once so Any, FirstOrDefault and First work on one list
        // instead of asking ImageMagick three times.
        var fonts = MagickNET.FontNames.ToList();
        if (fonts.Any())
        {
            // Arial is preferred when installed. Otherwise the first font found is used, and with
            // no fonts the font stays null and "" is passed.
            _annotateFont = fonts.FirstOrDefault(f => f.Contains("Arial", StringComparison.OrdinalIgnoreCase)) ?? fonts.First();
        }
        _annotatePosition = null;
        // Current is copied into the backing field rather than through the CurrentImage setter.
        // That setter would also clear Selection and SelectionPath, and each of those triggers
        // UpdatePreview.
        _history.PropertyChanged += (s, e) => {
            if (e.PropertyName == nameof(HistoryManager.Current))
            {
                _currentImage = _history.Current;
                OnPropertyChanged(nameof(CurrentImage));
                // Cutout mode describes one particular image, so any history move, undo included,
                // turns it off.
                IsCutoutActive = false;
                // Adjustment sliders go back to neutral after every undo, redo or push, so a
                // leftover value is never previewed against a different image.
                ResetAdjustmentParameters();
                UpdateHistogram();
            }
        };
        
        // ModelManager and ModelDownloader receive the same two folders, so what the downloader
        // writes is where the manager looks.
        string appData = PathHelper.GetAppDataPath();
        string modelDir = Path.Combine(appData, "Models");
        string engineDir = Path.Combine(appData, "engines");

        _modelManager = new ModelManager(modelDir, engineDir);
        // Detected synchronously during construction, replacing the placeholder text shown until
        // then.
        GpuDisplayName = HardwareHelper.GetGpuInfo().Name;
        
        // Start downloading models in the background
        Task.Run(async () => 
        {
            // The loop ends after a successful download or when the user declines to retry in the
            // error dialog.
            bool retry = true;
            while (retry)
            {
                try
                {
                    // This code runs on a pool thread, so each bound property is set through the
                    // dispatcher; Invoke waits for the UI thread before the download continues.
                    Application.Current.Dispatcher.Invoke(() => IsDownloading = true);
                    DiagnosticsManager.Log("Model check/download starting.");
                        var downloader = new ModelDownloader(modelDir, engineDir);
                        // The callback passes progress as a fraction, which P0 formats as a whole
                        // percentage, and the remaining time as a TimeSpan.
                        await downloader.DownloadModelsAsync((progress, remaining) => 
                        {
                            Application.Current.Dispatcher.Invoke(() => 
                            {
                                DownloadProgress = progress;
                                // Remaining time is formatted by magnitude. For example, 3725 s
                                // shows as "1h 2m 5s", 125 s as "2m 5s" and 42 s as "42s".
                                string timeStr = remaining.TotalHours >= 1 ? $"{(int)remaining.TotalHours}h {remaining.Minutes}m {remaining.Seconds}s" :
                                                 remaining.TotalMinutes >= 1 ? $"{(int)remaining.TotalMinutes}m {remaining.Seconds}s" :
                                                 $"{remaining.Seconds}s";
                                DownloadStatus = $"Downloading Models... {progress:P0} ({timeStr} remaining)";
                            });
                        });
                    DiagnosticsManager.Log("Model check/download completed.");
                        retry = false;
                    }
                    catch (Exception ex)
                    {
                        DiagnosticsManager.LogException(ex, "Model initialization task failed");
                        // The retry question is asked on the UI thread, and its Yes/No answer
                        // decides whether the loop runs again.
                        retry = Application.Current.Dispatcher.Invoke(() =>
                        {
                            // A TimeoutException gets a fixed stall message; any other failure
                            // shows its own message text.
                            string msg = ex is TimeoutException 
                                ? $"The model download has stalled for more than a minute and failed."
                                : $"Failed to initialize models: {ex.Message}";
                            
                            return MessageBox.Show($"{msg}\n\nDo you want to start the download again?", "Model Download Error", MessageBoxButton.YesNo, MessageBoxImage.Error) == MessageBoxResult.Yes;
                        });
                    }
                    finally
                    {
                        // Only a final exit, whether success or a declined retry, ends the
                        // downloading state. A retry keeps the indicator up.
                        if (!retry)
                        {
                            Application.Current.Dispatcher.Invoke(() => IsDownloading = false);
                        }
                    }
                }
            });

        // Cancel reaches only work that watches the current token. Synchronous commands create
        // none, so there is nothing to cancel for them.
        CancelCommand = new RelayCommand(_ => {
            _processingCts?.Cancel();
        });

        OpenCommand = new RelayCommand(_ => OpenFile());
        SaveCommand = new RelayCommand(_ => SaveFile());
        SaveAsCommand = new RelayCommand(_ => SaveFileAs());
        CopyCommand = new RelayCommand(_ => CopyToClipboard());
        BatchCommand = new RelayCommand(_ => MessageBox.Show("Batch processing is coming soon!"));
        PasteCommand = new RelayCommand(_ => PasteFromClipboard());
        UndoCommand = new RelayCommand(_ => Undo());
        RedoCommand = new RelayCommand(_ => Redo());
        QuitCommand = new RelayCommand(_ => Application.Current.Shutdown());
        AboutCommand = new RelayCommand(_ => ShowAbout());

        // A null parameter falls back to "Crop", the same tool the view model starts with.
        SelectToolCommand = new RelayCommand(tool => {
            string toolStr = tool?.ToString() ?? "Crop";
            // Canvas colour buttons reuse the tool command but return early, so the active tool
            // and its state stay untouched.
            if (toolStr == "SetCanvasWhite") { CanvasColor = SKColors.White; return; }
            if (toolStr == "SetCanvasBlack") { CanvasColor = SKColors.Black; return; }
            
            // Insert needs a stored cutout. Without one the tool is not activated at all.
            if (toolStr == "Insert" && CutoutMemory == null)
            {
                MessageBox.Show("Please use the Cutout tool first to copy an object for insertion.", "No Cutout Found", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The ActiveTool setter does the resetting for the new tool and starts its first
            // preview.
            ActiveTool = toolStr;
        });
        
        // A new empty collection is assigned instead of calling Clear, so the DistortPoints setter
        // raises a notification for the new instance.
        ClearDistortPointsCommand = new RelayCommand(_ => DistortPoints = new ObservableCollection<Point>());
        // Perspective and Lens run ImageProcessor on a pool thread behind the busy overlay and
        // push on the UI thread; any other DistortMode value does nothing.
        DistortCommand = new RelayCommand(_ =>
        {
            if (CurrentImage == null) return;

            if (DistortMode == "Perspective")
            {
                // Perspective correction needs exactly four corner points. Three or five are
                // rejected before any work starts.
                if (DistortPoints.Count != 4)
                {
                    MessageBox.Show("Please select exactly 4 points for perspective correction.", "Insufficient Points", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                DiagnosticsManager.Log("DistortCommand (Perspective) started.");
                IsProcessing = true;
                ProcessingMessage = "Applying Perspective Distortion...";
                Task.Run(() =>
                {
                    try
                    {
                        // The snapshot of the points is taken on a pool thread from the live
                        // collection. The collection is replaced with a new empty one only after
                        // the push, on the UI thread.
                        var pts = DistortPoints.Select(p => new SKPoint((float)p.X, (float)p.Y)).ToArray();
                        var res = ImageProcessor.DistortPerspective(CurrentImage, pts);
                        Application.Current.Dispatcher.Invoke(() => {
                            // Push runs on the UI thread through the dispatcher, because it raises
                            // the history change that updates bound properties.
                            _history.Push(res, "Perspective Distort", _history.CurrentExif);
                            DistortPoints = new ObservableCollection<Point>();
                        });
                    }
                    catch (Exception ex)
                    {
                        DiagnosticsManager.Log($"Perspective Distort Error: {ex}");
                        Application.Current.Dispatcher.Invoke(() => MessageBox.Show("Error applying perspective distortion: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error));
                    }
                    finally
                    {
                        // The finally block clears the overlay after success and after a shown
                        // error alike.
                        Application.Current.Dispatcher.Invoke(() => { IsProcessing = false; ProcessingMessage = null; });
                    }
                });
            }
            else if (DistortMode == "Lens")
            {
                DiagnosticsManager.Log($"DistortCommand (Lens) started. Amount: {LensDistortionAmount}");
                IsProcessing = true;
                ProcessingMessage = "Applying Lens Distortion...";
                Task.Run(() =>
                {
                    try
                    {
                        // The amount is read when the task runs; a tool switch resets it to 0.
                        var res = ImageProcessor.DistortLens(CurrentImage, LensDistortionAmount);
                        Application.Current.Dispatcher.Invoke(() => {
                            _history.Push(res, "Lens Distort", _history.CurrentExif);
                        });
                    }
                    catch (Exception ex)
                    {
                        DiagnosticsManager.Log($"Lens Distort Error: {ex}");
                        Application.Current.Dispatcher.Invoke(() => MessageBox.Show("Error applying lens distortion: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error));
                    }
                    finally
                    {
                        Application.Current.Dispatcher.Invoke(() => { IsProcessing = false; ProcessingMessage = null; });
                    }
                });
            }
        });

        // Runs synchronously on the UI thread. Width, height, the left and top margins and
        // CanvasColor go to ChangeCanvasSize; the right and bottom margins are not passed, since
        // width and height already include them.
        CanvasResizeCommand = new RelayCommand(_ => {
            if (CurrentImage == null) return;
            DiagnosticsManager.Log($"CanvasResizeCommand started. Width: {CanvasWidth}, Height: {CanvasHeight}, Offset: ({CanvasMarginLeft}, {CanvasMarginTop})");
            var res = ImageProcessor.ChangeCanvasSize(CurrentImage, CanvasWidth, CanvasHeight, CanvasMarginLeft, CanvasMarginTop, CanvasColor);
            _history.Push(res, "Canvas Resize", _history.CurrentExif);
            DiagnosticsManager.Log("CanvasResizeCommand completed.");
        });
        RotateCommand = new RelayCommand(angle => {
            if (CurrentImage == null) return;
            
            // A string or float parameter overrides the slider angle. Any other parameter falls
            // back to RotationAngle. The string is parsed with the current culture.
            float angleVal = RotationAngle;
            if (angle is string s && float.TryParse(s, out float parsed)) angleVal = parsed;
            else if (angle is float f) angleVal = f;

            DiagnosticsManager.Log($"RotateCommand started. Angle: {angleVal}");
            var res = ImageProcessor.Rotate(CurrentImage, angleVal, CanvasColor);
            _history.Push(res, "Rotate", _history.CurrentExif);
            // The angle resets after applying, because the result already contains the rotation
            // and a leftover angle would be previewed on top of it.
            RotationAngle = 0;
            PreviewImage = null;
            // The selection is dropped because it was drawn on the unrotated bitmap.
            Selection = null;
            DiagnosticsManager.Log("RotateCommand completed.");
        });

        // Only string parameters are used, parsed with the current culture: "-90" on an angle of
        // 30 gives -60. Other parameter types, or text that does not parse, leave the angle
        // unchanged.
        AdjustRotationAngleCommand = new RelayCommand(param => {
            if (param is string s && float.TryParse(s, out float delta))
            {
                RotationAngle += delta;
            }
        });
        ResizeCommand = new RelayCommand(_ => {
            if (CurrentImage == null) return;
            DiagnosticsManager.Log($"ResizeCommand started. Value: {ResizeValue}, IsPercentage: {IsResizePercentage}, Method: {ResizeMethod}");
            int newW, newH;
            if (IsResizePercentage) {
                // Percentage scales both sides with truncation. Example: 1000x600 at 50 gives
                // 500x300, and 333x333 at 50 gives 166x166.
                newW = (int)(CurrentImage.Width * ResizeValue / 100f);
                newH = (int)(CurrentImage.Height * ResizeValue / 100f);
            } else {
                newW = (int)ResizeValue;
                // In absolute mode the value is the new width, and height keeps the aspect ratio.
                // Example: 1000x600 resized to 800 gives a height of 600 * 0.8 = 480.
                newH = (int)(CurrentImage.Height * (ResizeValue / CurrentImage.Width));
            }
            
            SKSamplingOptions sampling;
            switch (ResizeMethod) {
                case ResizeMethod.Nearest:
                    sampling = new SKSamplingOptions(SKFilterMode.Nearest);
                    break;
                case ResizeMethod.Linear:
                    sampling = new SKSamplingOptions(SKFilterMode.Linear);
                    break;
                // CatmullRom gives the sharper cubic and Mitchell the smoother one. Unknown enum
                // values fall back to linear.
                case ResizeMethod.BicubicSharp:
                    sampling = new SKSamplingOptions(SKCubicResampler.CatmullRom);
                    break;
                case ResizeMethod.BicubicSmooth:
                    sampling = new SKSamplingOptions(SKCubicResampler.Mitchell);
                    break;
                default:
                    sampling = new SKSamplingOptions(SKFilterMode.Linear);
                    break;
            }

            var res = ImageProcessor.Resize(CurrentImage, newW, newH, sampling);
            _history.Push(res, "Resize", _history.CurrentExif);
            // The selection is cleared because its coordinates refer to the old size.
            Selection = null;
            DiagnosticsManager.Log($"ResizeCommand completed. New Size: {newW}x{newH}");
        });
        // Picks one of four paths: 3D blur, smart subject blur, blur inside a selection, or blur
        // of the whole image. The first three run on a pool thread with the shared token, and each
        // path ends in one history step unless its result is null.
        BlurCommand = new RelayCommand(async _ => {
            if (CurrentImage == null) return;
            // Only one background job runs at a time, because all of them share the single
            // _processingCts field.
            if (IsProcessing) return;
            DiagnosticsManager.Log($"BlurCommand started. Amount: {BlurAmount}, Feather: {BlurFeather}, Smart: {IsSmartSelectBlur}, 3D: {Is3DBlur}");
            // Only the 3D path sets a message, so only it shows the busy overlay; the others still
            // set IsProcessing.
            ProcessingMessage = Is3DBlur? "AI is processing..." : null;
            IsProcessing = true;
            // The new source is published in the field so CancelCommand can reach it; the finally
            // block disposes it and nulls the field.
            _processingCts = new System.Threading.CancellationTokenSource();
            var ct = _processingCts.Token;
            try
            {
                // Captured once, so every path works on the bitmap that was current when the
                // command started, even if history moves during the await.
                var input = CurrentImage;
                SKBitmap result = null;

                if (Is3DBlur)
                {
                    DiagnosticsManager.Log("Executing 3D Blur.");
                    // Task.Run also receives the token: if it is cancelled before the task starts,
                    // the task never runs and the await throws OperationCanceledException, caught
                    // below.
                    result = await Task.Run(() => {
                        try
                        {
                            SKBitmap? mask = null;
                            // A path only counts as a selection with three or more points, since
                            // fewer cannot enclose an area.
                            if (Selection.HasValue || (SelectionPath != null && SelectionPath.Length > 2))
                            {
                                // With no selection the mask stays null and Apply3DBlur receives
                                // null.
                                mask = CreateSelectionMask(input.Width, input.Height, BlurFeather);
                            }
                            var res = _modelManager.Apply3DBlur(input, FocusDepth, BlurAmount, Dof, mask, ct);
                            mask?.Dispose();
                            return res;
                        }
                        catch (OperationCanceledException) { return null; }
                    }, ct);
                }
                else if (IsSmartSelectBlur)
                {
                    result = await Task.Run(() => {
                        try
                        {
                            SKBitmap? subjectMask = null;
                            if (Selection.HasValue) 
                            {
                                var r = Selection.Value;
                                // Selection coordinates are truncated to ints and clipped to the
                                // image. A selection entirely outside the image yields no result,
                                // so nothing is pushed.
                                var skrect = new SKRectI((int)r.X, (int)r.Y, (int)(r.X + r.Width), (int)(r.Y + r.Height));
                                skrect = SKRectI.Intersect(skrect, new SKRectI(0, 0, input.Width, input.Height));
                                if (skrect.Width <= 0 || skrect.Height <= 0) return null;

                                using var croppedForMask = ImageProcessor.Crop(input, skrect);
                                ct.ThrowIfCancellationRequested();

                                using var croppedMask = _modelManager.GetSubjectMask(croppedForMask, 0.5f, ct);
                                ct.ThrowIfCancellationRequested();

                                if (croppedMask != null)
                                {
                                    // The subject mask found in the cropped region is placed back
                                    // at the crop offset in a transparent full-size mask. Pixels
                                    // outside the selection therefore have zero coverage.
                                    subjectMask = new SKBitmap(input.Width, input.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
                                    using (var canvas = new SKCanvas(subjectMask))
                                    {
                                        canvas.Clear(SKColors.Transparent);
                                        canvas.DrawBitmap(croppedMask, skrect.Left, skrect.Top);
                                    }
                                }
                            }
                            else 
                            {
                                // Without a rectangle the whole image is analysed; a freehand path
                                // is not used by this mode.
                                subjectMask = _modelManager.GetSubjectMask(input, 0.5f, ct);
                            }

                            if (subjectMask == null) return null;

                            if (BlurFeather > 0)
                            {
                                ct.ThrowIfCancellationRequested();
                                // Feathering returns a new bitmap. The unfeathered mask is
                                // disposed and replaced so only one mask is alive.
                                var feathered = ImageProcessor.FeatherMask(subjectMask, BlurFeather);
                                subjectMask.Dispose();
                                subjectMask = feathered;
                            }

                            ct.ThrowIfCancellationRequested();

                            using var blurredFull = ImageProcessor.Blur(input, BlurAmount);

                            ct.ThrowIfCancellationRequested();

                            var composite = ImageProcessor.CompositeWithMask(input, blurredFull, subjectMask);
                            // The mask is freed after compositing, and blurredFull is freed by its
                            // using declaration when the lambda returns, so only the composite
                            // leaves the task.
                            subjectMask.Dispose();
                            return composite;
                        }
                        catch (OperationCanceledException) { return null; }
                    }, ct);
                }
                else if (Selection.HasValue || (SelectionPath != null && SelectionPath.Length > 2))
                {
                    result = await Task.Run(() => {
                        try
                        {
                            // This builds the same hard shape that CreateSelectionMask draws, then
                            // feathers it separately below.
                            var mask = new SKBitmap(input.Width, input.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
                            using (var canvas = new SKCanvas(mask))
                            {
                                canvas.Clear(SKColors.Transparent);
                                using var p = new SKPaint { Color = SKColors.White, Style = SKPaintStyle.Fill, IsAntialias = true };
                                if (Selection.HasValue)
                                {
                                    var r = Selection.Value;
                                    // This DrawRect overload takes x, y, width and height, so the
                                    // Rect's size is passed as is.
                                    canvas.DrawRect((float)r.X, (float)r.Y, (float)r.Width, (float)r.Height, p);
                                }
                                else if (SelectionPath != null)
                                {
                                    using var path = new SKPath();
                                    // The path is left open; filling treats each contour as
                                    // closed, so the last point joins the first.
                                    path.MoveTo((float)SelectionPath[0].X, (float)SelectionPath[0].Y);
                                    for (int i = 1; i < SelectionPath.Length; i++)
                                        path.LineTo((float)SelectionPath[i].X, (float)SelectionPath[i].Y);
                                    canvas.DrawPath(path, p);
                                }
                            }

                            if (BlurFeather > 0)
                            {
                                ct.ThrowIfCancellationRequested();
                                var feathered = ImageProcessor.FeatherMask(mask, BlurFeather);
                                mask.Dispose();
                                mask = feathered;
                            }

                            ct.ThrowIfCancellationRequested();

                            using var blurredFull = ImageProcessor.Blur(input, BlurAmount);
                            ct.ThrowIfCancellationRequested();
                            var composite = ImageProcessor.CompositeWithMask(input, blurredFull, mask);
                            mask.Dispose();
                            return composite;
                        }
                        catch (OperationCanceledException) { return null; }
                    }, ct);
                }
                else
                {
                    // With no selection and no smart mode, the whole image is blurred
                    // synchronously on the UI thread.
                    result = ImageProcessor.Blur(input, BlurAmount);
                }

                // A null result means cancellation, an empty selection or no subject found.
                // Nothing is pushed in that case.
                if (result != null)
                {
                    // Push triggers the history handler, which resets the sliders, clears the
                    // preview and refreshes the histogram.
                    _history.Push(result, "Blur", _history.CurrentExif);
                    PreviewImage = null;
                    DiagnosticsManager.Log("BlurCommand completed successfully.");
                }
            }
            catch (OperationCanceledException)
            {
                DiagnosticsManager.Log("BlurCommand cancelled.");
            }
            catch (Exception ex)
            {
                DiagnosticsManager.LogException(ex, "BlurCommand failed");
            }
            finally
            {
                // Reset in finally, so cancellation or an error does not leave the other commands
                // blocked by their IsProcessing check.
                IsProcessing = false;
                _processingCts?.Dispose();
                _processingCts = null;
            }
        });

        // Runs synchronously: it builds a crop-sized mask for the lifted pixels and a full-size
        // source mask for the hole, then floats the masked crop as MovingBitmap.
        PickUpSelectionCommand = new RelayCommand(_ => 
        {
            if (CurrentImage == null) return;
            // Picking up requires a rectangle or a path of at least three points.
            if (Selection == null && (SelectionPath == null || SelectionPath.Length < 3)) return;

            DiagnosticsManager.Log("PickUpSelectionCommand started.");
            // Frees any earlier floating object and source mask before the new ones are created.
            ClearMovingState();
            var input = CurrentImage;
            SKBitmap? mask = null;

            SKRectI r;
            if (Selection.HasValue)
            {
                var s = Selection.Value;
                // Truncation drops fractional edges: a selection at X 10.7 with width 5.6 covers
                // pixels from 10 up to 16.
                r = new SKRectI((int)s.X, (int)s.Y, (int)(s.X + s.Width), (int)(s.Y + s.Height));
            }
            else
            {
                float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
                foreach (var p in SelectionPath!)
                {
                    if (p.X < minX) minX = (float)p.X;
                    if (p.Y < minY) minY = (float)p.Y;
                    if (p.X > maxX) maxX = (float)p.X;
                    if (p.Y > maxY) maxY = (float)p.Y;
                }
                // The path's bounding box is truncated to whole pixels. This crops a fraction more
                // tightly than the Floor/Ceiling box used by Cutout and Erase.
                r = new SKRectI((int)minX, (int)minY, (int)maxX, (int)maxY);
            }

            // Clipping keeps only the part over the image: a box from -20 to 50 on a 40 pixel wide
            // image becomes 0 to 40, and a box fully outside ends the command.
            r = SKRectI.Intersect(r, new SKRectI(0, 0, input.Width, input.Height));
            if (r.Width <= 0 || r.Height <= 0) return;

            // Create local mask for 'MovingBitmap'
            mask = new SKBitmap(r.Width, r.Height, SKColorType.Alpha8, SKAlphaType.Premul);
            using (var canvas = new SKCanvas(mask))
            {
                canvas.Clear(SKColors.Transparent);
                if (Selection.HasValue)
                {
                    using var paint = new SKPaint { Color = SKColors.White };
                    // Fill the local mask to match MovingBitmap dimensions
                    canvas.DrawRect(new SKRect(0, 0, r.Width, r.Height), paint);
                }
                else
                {
                    using var path = new SKPath();
                    // Points are shifted by the box's left and top so they land in the crop-sized
                    // mask's coordinates.
                    path.MoveTo((float)(SelectionPath![0].X - r.Left), (float)(SelectionPath![0].Y - r.Top));
                    for (int i = 1; i < SelectionPath.Length; i++)
                    path.LineTo((float)(SelectionPath![i].X - r.Left), (float)(SelectionPath![i].Y - r.Top));
                    canvas.DrawPath(path, new SKPaint { Color = SKColors.White, Style = SKPaintStyle.Fill, IsAntialias = true });
                }
            }

            _movingSourceMask?.Dispose();
            // The full-size source mask marks the vacated area. ApplyMoveCommand later fills or
            // repairs exactly these pixels.
            _movingSourceMask = new SKBitmap(input.Width, input.Height, SKColorType.Alpha8, SKAlphaType.Premul);
            using (var canvas = new SKCanvas(_movingSourceMask))
            {
                canvas.Clear(SKColors.Transparent);
                // The local mask is placed at the box offset; everything outside stays transparent
                // and so is left alone on apply.
                canvas.DrawBitmap(mask, r.Left, r.Top);
            }

            // The floating object starts exactly where it was cut from, at scale 1, so applying
            // without dragging leaves the picture unchanged apart from the vacated-area fill.
            MovingOffset = new Point(r.Left, r.Top);
            MovingScale = 1f;
            // The crop is disposed in the finally block, while MovingBitmap keeps the masked
            // result from ApplyMask.
            var croppedForMoving = ImageProcessor.Crop(input, r);
            try
            {
                MovingBitmap = ImageProcessor.ApplyMask(croppedForMoving, mask);
                mask.Dispose();

                Selection = null;
                SelectionPath = null;
                DiagnosticsManager.Log("PickUpSelectionCommand completed successfully.");
            }
            finally
            {
                croppedForMoving?.Dispose();
            }
        });

        // A Rect parameter overrides the stored Selection; with neither, the command does nothing.
        CropCommand = new RelayCommand(param => {
            if (CurrentImage == null) return;
            Rect cropRect;
            if (param is Rect inputRect) { cropRect = inputRect; }
            else if (Selection.HasValue) { cropRect = Selection.Value; }
            else return;

            DiagnosticsManager.Log($"CropCommand started. Rect: {cropRect}");
            var r = new SKRectI((int)cropRect.X, (int)cropRect.Y, (int)(cropRect.X + cropRect.Width), (int)(cropRect.Y + cropRect.Height));
            
            r = SKRectI.Intersect(r, new SKRectI(0, 0, CurrentImage.Width, CurrentImage.Height));

            // A rectangle fully outside the image or with zero size leaves history untouched.
            if (r.Width > 0 && r.Height > 0)
            {
                var res = ImageProcessor.Crop(CurrentImage, r);
                _history.Push(res, "Crop", _history.CurrentExif);
                Selection = null;
                DiagnosticsManager.Log("CropCommand completed.");
            }
        });
        BrightnessCommand = new RelayCommand(async _ => {
            if (CurrentImage == null) return;
            if (IsProcessing) return;
            DiagnosticsManager.Log($"BrightnessCommand started. Amount: {BrightnessAmount}, Feather: {BrightnessFeather}");
            ProcessingMessage = null;
            IsProcessing = true;
            _processingCts = new System.Threading.CancellationTokenSource();
            var ct = _processingCts.Token;
            try
            {
                var input = CurrentImage;
                // Amount and feather are copied before the await, while the pool-thread code still
                // reads Selection and SelectionPath directly.
                float amount = BrightnessAmount;
                float feather = BrightnessFeather;

                var result = await Task.Run(() => {
                    try
                    {
                        // With a selection, only the masked area takes the adjusted pixels. The
                        // rest comes from the input unchanged.
                        if (Selection.HasValue || (SelectionPath != null && SelectionPath.Length > 2))
                        {
                            using var mask = CreateSelectionMask(input.Width, input.Height, feather);
                            ct.ThrowIfCancellationRequested();
                            // The slider value is divided by 100, so 25 is passed as 0.25.
                            using var adjusted = ImageProcessor.AdjustBrightness(input, amount / 100f);
                            ct.ThrowIfCancellationRequested();
                            // Only the composite leaves the task; mask and adjusted are freed by
                            // their using declarations.
                            return ImageProcessor.CompositeWithMask(input, adjusted, mask);
                        }
                        else
                        {
                            return ImageProcessor.AdjustBrightness(input, amount / 100f);
                        }
                    }
                    catch (OperationCanceledException) { return null; }
                }, ct);

                if (result != null)
                {
                    _history.Push(result, "Brightness", _history.CurrentExif);
                    PreviewImage = null;
                    DiagnosticsManager.Log("BrightnessCommand completed.");
                }
            }
            catch (OperationCanceledException)
            {
                DiagnosticsManager.Log("BrightnessCommand cancelled.");
            }
            catch (Exception ex)
            {
                DiagnosticsManager.LogException(ex, "BrightnessCommand failed");
            }
            finally 
            {
                IsProcessing = false;
                _processingCts?.Dispose();
                _processingCts = null;
            }
        });
        // Runs synchronously on the UI thread over the whole image; any selection is ignored.
        ContrastCommand = new RelayCommand(_ => {
            if (CurrentImage == null) return;
            DiagnosticsManager.Log($"ContrastCommand started. Amount: {ContrastAmount}, Midpoint: {ContrastMidpoint}");
            var res = ImageProcessor.Contrast(CurrentImage, ContrastAmount, ContrastMidpoint);
            _history.Push(res, "Contrast", _history.CurrentExif);
            PreviewImage = null;
            DiagnosticsManager.Log("ContrastCommand completed.");
        });
        // Like Contrast, this applies to the whole image on the UI thread, with the three values
        // passed straight to Modulate.
        ColourCommand = new RelayCommand(_ => {
            if (CurrentImage == null) return;
            DiagnosticsManager.Log($"ColourCommand started. B:{ColourBrightness}, S:{ColourSaturation}, H:{ColourHue}");
            var res = ImageProcessor.Modulate(CurrentImage, ColourBrightness, ColourSaturation, ColourHue);
            _history.Push(res, "Colour", _history.CurrentExif);
            PreviewImage = null;
            DiagnosticsManager.Log("ColourCommand completed.");
        });

        AutoColourCommand = new RelayCommand(param => {
            if (CurrentImage == null || param == null) return;
            // The parameter must name an AutoColourMethod value. Unknown names are ignored without
            // a message.
            if (Enum.TryParse<AutoColourMethod>(param.ToString(), out var method))
            {
                DiagnosticsManager.Log($"AutoColourCommand started. Method: {method}");
                var res = ImageProcessor.AutoColour(CurrentImage, method);
                // The enum name doubles as the history label.
                _history.Push(res, method.ToString(), _history.CurrentExif);
                PreviewImage = null;
                DiagnosticsManager.Log("AutoColourCommand completed.");
            }
        });

        // Synchronous and whole-image, using the same five values as the Sharpen preview.
        SharpenCommand = new RelayCommand(_ => {
            if (CurrentImage == null) return;
            DiagnosticsManager.Log($"SharpenCommand started. Method: {SharpenMethod}, Strength: {SharpenStrength}");
            var res = ImageProcessor.Sharpen(CurrentImage, SharpenMethod, SharpenStrength, SharpenRadius, SharpenSigma, SharpenThreshold);
            _history.Push(res, "Sharpen", _history.CurrentExif);
            PreviewImage = null;
            DiagnosticsManager.Log("SharpenCommand completed.");
        });

        FlipCommand = new RelayCommand(param => {
            if (CurrentImage == null) return;
            // Any parameter other than "Horizontal" flips vertically.
            bool horizontal = param?.ToString() == "Horizontal";
            DiagnosticsManager.Log($"FlipCommand started. Horizontal: {horizontal}");
            var res = ImageProcessor.Flip(CurrentImage, horizontal);
            _history.Push(res, "Flip", _history.CurrentExif);
            PreviewImage = null;
            // The selection is dropped because the mirrored pixels no longer sit under it.
            Selection = null;
            DiagnosticsManager.Log("FlipCommand completed.");
        });

        // Synchronous and whole-image; threshold and softness reach Denoise unchanged.
        DenoiseCommand = new RelayCommand(_ => {
            if (CurrentImage == null) return;
            DiagnosticsManager.Log($"DenoiseCommand started. Threshold: {DenoiseThreshold}, Softness: {DenoiseSoftness}");
            var res = ImageProcessor.Denoise(CurrentImage, DenoiseThreshold, DenoiseSoftness);
            _history.Push(res, "Denoise", _history.CurrentExif);
            PreviewImage = null;
            DiagnosticsManager.Log("DenoiseCommand completed.");
        });

        AnnotateCommand = new RelayCommand(_ => {
            if (CurrentImage == null) return;
            DiagnosticsManager.Log("AnnotateCommand started. Text: " + AnnotateText);
            // This uses the same fixed Northwest gravity and position offset as the live preview,
            // so the applied text matches what was shown.
            var res = ImageProcessor.Annotate(
                CurrentImage, AnnotateText, Gravity.Northwest, (int)(AnnotatePosition?.X ?? 0), (int)(AnnotatePosition?.Y ?? 0), AnnotateFont ?? "", AnnotatePointSize, AnnotateFontFamily ?? "", AnnotateAlignment, AnnotateKerning, AnnotateInterlineSpacing, AnnotateInterwordSpacing, AnnotateFillColor, AnnotateStrokeColor, AnnotateStrokeWidth, AnnotateUnderColor, AnnotateRotation, AnnotateSkewX, AnnotateSkewY, AnnotateWrapWidth, AnnotateDropShadowEnabled, AnnotateDropShadowSize, AnnotateDropShadowBlur, AnnotateDropShadowTransparency, AnnotateDropShadowColor);
            _history.Push(res, "Annotate", _history.CurrentExif);
            PreviewImage = null;
            DiagnosticsManager.Log("AnnotateCommand completed.");
        });

        PickColorCommand = new RelayCommand(param => {
            // The target string picks which annotation colour the dialog edits. An unknown target
            // opens with black and changes nothing.
            string target = param?.ToString() ?? "Fill";
            Color initialColor;
            switch (target)
            {
                case "Fill": initialColor = AnnotateFillColorMedia; break;
                case "Stroke": initialColor = AnnotateStrokeColorMedia; break;
                case "Under": initialColor = AnnotateUnderColorMedia; break;
                case "Shadow": initialColor = AnnotateDropShadowColorMedia; break;
                default: initialColor = Colors.Black; break;
            }

            // The dialog starts from the chosen target's current colour, or black for an unknown
            // target.
            var dialog = new ColorPickerDialog(initialColor);
            dialog.Owner = Application.Current.MainWindow;
            var result = dialog.ShowDialog();

            // ShowDialog returns a nullable bool; only an explicit true applies the colour, so
            // closing the dialog keeps the old one.
            if (result == true)
            {
                if (target == "Fill") AnnotateFillColorMedia = dialog.SelectedColor;
                else if (target == "Stroke") AnnotateStrokeColorMedia = dialog.SelectedColor;
                else if (target == "Under") AnnotateUnderColorMedia = dialog.SelectedColor;
                else if (target == "Shadow") AnnotateDropShadowColorMedia = dialog.SelectedColor;
            }
        });
        // Like PickUp, but the floating shape comes from the subject the model finds inside the
        // selection's box rather than from the drawn outline. The work runs on a pool thread with
        // the shared token and the busy overlay.
        FindObjectCommand = new RelayCommand(async _ => {
            if (CurrentImage == null || IsProcessing) return;
            if (Selection == null && (SelectionPath == null || SelectionPath.Length < 3)) return;
            DiagnosticsManager.Log("FindObjectCommand started.");
            ProcessingMessage = "AI is processing...";
            IsProcessing = true;
            _processingCts = new System.Threading.CancellationTokenSource();
            var ct = _processingCts.Token;
            try
            {
                var input = CurrentImage;
                var result = await Task.Run(() => {
                    try
                    {
                        SKRectI r;
                        if (Selection.HasValue)
                        {
                            var s = Selection.Value;
                            r = new SKRectI((int)s.X, (int)s.Y, (int)(s.X + s.Width), (int)(s.Y + s.Height));
                        }
                        else
                        {
                            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
                            foreach (var p in SelectionPath!)
                            {
                                if (p.X < minX) minX = (float)p.X;
                                if (p.Y < minY) minY = (float)p.Y;
                                if (p.X > maxX) maxX = (float)p.X;
                                if (p.Y > maxY) maxY = (float)p.Y;
                            }
                            r = new SKRectI((int)minX, (int)minY, (int)maxX, (int)maxY);
                        }

                        r = SKRectI.Intersect(r, new SKRectI(0, 0, input.Width, input.Height));
                        // A null mask with an empty rectangle tells the code after the await that
                        // there is nothing to float.
                        if (r.Width <= 0 || r.Height <= 0) return ((SKBitmap?)null, SKRectI.Empty);

                        var croppedForMask = ImageProcessor.Crop(input, r);
                        try
                        {
                            ct.ThrowIfCancellationRequested();
                            var croppedMask = _modelManager.GetSubjectMask(croppedForMask, 0.5f, ct);
                            // If the model finds no subject, the whole selection rectangle becomes
                            // the object.
                            if (croppedMask == null)
                            {
                                // Fallback: use the entire selection as the subject mask if AI fails
                                croppedMask = new SKBitmap(r.Width, r.Height, SKColorType.Alpha8, SKAlphaType.Premul);
                                using (var canvas = new SKCanvas(croppedMask))
                                {
                                    // Clearing an Alpha8 bitmap with white gives full coverage
                                    // over the whole box.
                                    canvas.Clear(SKColors.White);
                                }
                            }
                            return (croppedMask, r);
                        }
                        finally
                        {
                            // The crop is freed whether the model returns, throws or is cancelled.
                            croppedForMask?.Dispose();
                        }
                    }
                    catch (OperationCanceledException) { return ((SKBitmap?)null, SKRectI.Empty); }
                }, ct);
            
                // The tuple carries the crop-sized mask and the clipped box it belongs to.
                var (subjectMask, croppedMaskRect) = result;

                if (subjectMask != null)
                {
                    DiagnosticsManager.Log("Object found. Creating moving bitmap.");
                    // The old floating object and source mask are freed and the scale reset before
                    // being replaced, so repeated finds do not leak bitmaps or keep a stale scale.
                    ClearMovingState();
                    _movingSourceMask = new SKBitmap(input.Width, input.Height, SKColorType.Alpha8, SKAlphaType.Premul);
                    using (var canvas = new SKCanvas(_movingSourceMask))
                    {
                        canvas.Clear(SKColors.Transparent);
                        canvas.DrawBitmap(subjectMask, croppedMaskRect.Left, croppedMaskRect.Top);
                    }

                    // The object starts over its own pixels at scale 1, the value ClearMovingState
                    // just set.
                    MovingOffset = new Point(croppedMaskRect.Left, croppedMaskRect.Top);
                    var croppedForMoving = ImageProcessor.Crop(input, croppedMaskRect);
                    try
                    {
                        MovingBitmap = ImageProcessor.ApplyMask(croppedForMoving, subjectMask);
                        // The subject mask has been copied into the source mask and applied to the
                        // crop, so it is freed here.
                        subjectMask.Dispose();
                        
                        Selection = null;
                        SelectionPath = null;
                        DiagnosticsManager.Log("FindObjectCommand completed successfully.");
                    }
                    finally
                    {
                        croppedForMoving?.Dispose();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                DiagnosticsManager.Log("FindObjectCommand cancelled.");
            }
            catch (Exception ex)
            {
                DiagnosticsManager.LogException(ex, "FindObjectCommand failed");
            }
            finally
            {
                IsProcessing = false;
                _processingCts?.Dispose();
                _processingCts = null;
            }
        });
        // Applies the floating object. When a source mask exists, the base image is first filled
        // or repaired where the object came from; then the object is drawn scaled at its offset on
        // top, and the result becomes one history step.
        ApplyMoveCommand = new RelayCommand(async _ => {
            if (CurrentImage == null || MovingBitmap == null) return;
            if (IsProcessing) return;
            DiagnosticsManager.Log($"ApplyMoveCommand started. Offset: {MovingOffset}, Scale: {MovingScale}");
            ProcessingMessage = null;
            IsProcessing = true;
            _processingCts = new System.Threading.CancellationTokenSource();
            var ct = _processingCts.Token;
            try
            {
                var input = CurrentImage;
                // The floating state is copied on the UI thread. ClearMovingState may dispose
                // these fields once the push succeeds.
                var movingBmp = MovingBitmap;
                var offset = MovingOffset;
                float scale = MovingScale;
                var sourceMask = _movingSourceMask;
                var canvasColor = CanvasColor;
                // The tool is captured so the Simple-fill choice and the history label both use
                // the tool that started the command.
                string tool = ActiveTool;

                var result = await Task.Run(() => {
                    try
                    {
                        SKBitmap workBmp;
                        
                        // For Move Tool, handle vanishing
                        if (sourceMask != null)
                        {
                            // A source mask exists only for picked-up or found objects. Insert and
                            // added images have none, so nothing underneath is erased.
                            if (tool == "Move" && MoveMethod == "Simple")
                            {
                                // Simple mode: just fill the original area with canvas color without repairing
                                workBmp = input.Copy();
                                using var c = new SKCanvas(workBmp);
                                using var paint = new SKPaint { Color = canvasColor };
                                // The Alpha8 mask is drawn with a paint colour, so its coverage is
                                // tinted with the canvas colour and fills the vacated area.
                                c.DrawBitmap(sourceMask, 0, 0, paint);
                            }
                            else 
                            {
                                // Otherwise: repair the vacated area with inpainting
                                workBmp = _modelManager.Repair(input, sourceMask, ct);
                            }
                        }
                        else
                        {
                            // Insert tool
                            workBmp = input.Copy();
                        }

                        // finalBmp takes workBmp's size and colour type; workBmp is freed once
                        // drawn into it.
                        var finalBmp = new SKBitmap(workBmp.Info);
                        using (var canvas = new SKCanvas(finalBmp))
                        {
                            canvas.DrawBitmap(workBmp, 0, 0);
                            
                            // Draw moving object on top
                            float mW = movingBmp.Width * scale;
                            float mH = movingBmp.Height * scale;
                            var destRect = new SKRect((float)offset.X, (float)offset.Y, (float)(offset.X + mW), (float)(offset.Y + mH));
                            // Drawing into a rectangle stretches the object to fit, and parts
                            // outside the canvas are clipped.
                            canvas.DrawBitmap(movingBmp, destRect);
                        }
                        workBmp.Dispose();
                        return finalBmp;
                    }
                    catch (OperationCanceledException) { return null; }
                }, ct);

                if (result != null)
                {
                    // Any source mask labels the step "Move". Otherwise the label follows the tool
                    // name, with "Insert" as the fallback.
                    string label = (sourceMask != null || tool == "Move") ? "Move" : (tool == "Add" ? "Add" : "Insert");
    
                    _history.Push(result, label, _history.CurrentExif);
                    // The floating bitmap and source mask were drawn into the result, so
                    // ClearMovingState can now dispose them.
                    ClearMovingState();
                    DiagnosticsManager.Log("ApplyMoveCommand completed successfully.");
                }
            }
            catch (OperationCanceledException)
            {
                DiagnosticsManager.Log("ApplyMoveCommand cancelled.");
            }
            catch (Exception ex)
            {
                DiagnosticsManager.LogException(ex, "ApplyMoveCommand failed");
            }
            finally
            {
                IsProcessing = false;
                _processingCts?.Dispose();
                _processingCts = null;
            }
        });
        // Copies the whole current image, which after a Cutout step is the full-size transparent
        // result. It does anything only while the Cutout tool is active.
        CopyForInsertCommand = new RelayCommand(_ => {
            if (ActiveTool == "Cutout" && CurrentImage != null) {
                // The previous cutout is disposed before being replaced, so only one stored copy
                // exists.
                CutoutMemory?.Dispose();
                CutoutMemory = CurrentImage.Copy();
                MessageBox.Show("Object copied to memory for Insert tool.", "Copied", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        });

        PasteFromCutoutCommand = new RelayCommand(_ => {
            if (ActiveTool == "Insert" && CutoutMemory != null && CurrentImage != null)
            {
                ClearMovingState();
                // A copy is floated, so ClearMovingState disposing MovingBitmap later leaves the
                // stored cutout intact for further inserts.
                MovingBitmap = CutoutMemory.Copy();
                MovingScale = 1f;
                // The pasted object is centred. Example: a 1000 px wide image and a 400 px object
                // give an x offset of 300. An object larger than the image gets a negative offset.
                MovingOffset = new Point((CurrentImage.Width - MovingBitmap.Width) / 2.0, (CurrentImage.Height - MovingBitmap.Height) / 2.0);
            }
        });

        // Floats an image from disk, centred and with no source mask, so ApplyMoveCommand draws it
        // over the untouched picture and labels the step by the active tool.
        AddImageFromFileCommand = new RelayCommand(_ => {
            if (CurrentImage == null) return;
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Images|*.png;*.jpg;*.jpeg;*.webp;*.avif;*.tiff;*.bmp;*.dng;*.crw;*.cr2;*.cr3;*.nef;*.arw;*.sr2;*.srf;*.orf;*.nrw;*.rw2;*.pef;*.raf;*.x3f"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                try
                {
                    // The ImageMagick image is disposed when the block ends; only the converted
                    // SKBitmap is kept.
                    using var magickImage = new ImageMagick.MagickImage(openFileDialog.FileName);
                    var bmp = ImageProcessor.MagickImageToSKBitmap(magickImage);
                    ClearMovingState();
                    MovingBitmap = bmp;
                    MovingScale = 1f;
                    MovingOffset = new Point((CurrentImage.Width - MovingBitmap.Width) / 2.0, (CurrentImage.Height - MovingBitmap.Height) / 2.0);
                }
                catch (Exception ex)
                {
                    DiagnosticsManager.LogException(ex, "AddImageFromFile failed");
                    MessageBox.Show("Error adding image: " + ex.Message, "Load Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        });

        NoExifCommand = new RelayCommand(_ => {
            if (CurrentImage == null) return;
            DiagnosticsManager.Log("NoExifCommand started.");
            // A null EXIF is pushed on a copy of the image, so saving this step writes no EXIF
            // profile. Undo brings the old profile back.
            _history.Push(CurrentImage.Copy(), "No EXIF", null);
            DiagnosticsManager.Log("NoExifCommand completed.");
        });

        // Renders previews on request for the tools UpdatePreview does not render live. Each
        // branch sets IsProcessing and a token like the apply commands, so a running preview
        // blocks other jobs until it ends; an unknown tool name does nothing.
        PreviewCommand = new RelayCommand(async tool => {
            if (CurrentImage == null) return;
            if (IsProcessing) return;

            string? toolStr = tool?.ToString();
            try
            {
                if (toolStr == "Blur")
                {
                    ProcessingMessage = null;
                    IsProcessing = true;
                    _processingCts = new System.Threading.CancellationTokenSource();
                    var ct = _processingCts.Token;
                    try
                    {
                        var input = CurrentImage;
                        float amount = BlurAmount;
                        // Preview tasks take the token only at start-up. The processing call
                        // itself does not observe it.
                        var res = await Task.Run(() => ImageProcessor.Blur(input, amount), ct);
                        // PreviewImage's setter disposes the older preview and recomputes the
                        // histogram from the new one.
                        PreviewImage = res;
                    }
                    catch (OperationCanceledException) { }
                    finally { IsProcessing = false; _processingCts?.Dispose(); _processingCts = null; }
                }
                else if (toolStr == "Brightness")
                {
                    ProcessingMessage = null;
                    IsProcessing = true;
                    _processingCts = new System.Threading.CancellationTokenSource();
                    var ct = _processingCts.Token;
                    try
                    {
                        var input = CurrentImage;
                        float amount = BrightnessAmount;
                        float feather = BrightnessFeather;
                        var res = await Task.Run(() => {
                            try
                            {
                                if (Selection.HasValue || (SelectionPath != null && SelectionPath.Length > 2))
                                {
                                    using var mask = CreateSelectionMask(input.Width, input.Height, feather);
                                    using var adjusted = ImageProcessor.AdjustBrightness(input, amount / 100f);
                                    return ImageProcessor.CompositeWithMask(input, adjusted, mask);
                                }
                                return ImageProcessor.AdjustBrightness(input, amount / 100f);
                            }
                            catch (OperationCanceledException) { return null; }
                        }, ct);
                        // A null result from an inner cancellation clears the preview.
                        PreviewImage = res;
                    }
                    catch (OperationCanceledException)
                    {
                        DiagnosticsManager.Log("PreviewCommand cancelled.");
                    }
                    finally 
                    {
                        IsProcessing = false;
                        _processingCts?.Dispose();
                        _processingCts = null;
                    }
                }
                else if (toolStr == "Sharpen")
                {
                    ProcessingMessage = null;
                    IsProcessing = true;
                    _processingCts = new System.Threading.CancellationTokenSource();
                    var ct = _processingCts.Token;
                    try
                    {
                        var input = CurrentImage;
                        var method = SharpenMethod;
                        float str = SharpenStrength;
                        double rad = SharpenRadius;
                        double sig = SharpenSigma;
                        double thr = SharpenThreshold;
                        var res = await Task.Run(() => ImageProcessor.Sharpen(input, method, str, rad, sig, thr), ct);
                        PreviewImage = res;
                    }
                    catch (OperationCanceledException) { }
                    finally { IsProcessing = false; _processingCts?.Dispose(); _processingCts = null; }
                }
                else if (toolStr == "Contrast")
                {
                    ProcessingMessage = null;
                    IsProcessing = true;
                    _processingCts = new System.Threading.CancellationTokenSource();
                    var ct = _processingCts.Token;
                    try
                    {
                        var input = CurrentImage;
                        float amount = ContrastAmount;
                        float midpoint = ContrastMidpoint;
                        var res = await Task.Run(() => ImageProcessor.Contrast(input, amount, midpoint), ct);
                        PreviewImage = res;
                    }
                    catch (OperationCanceledException) { }
                    finally { IsProcessing = false; _processingCts?.Dispose(); _processingCts = null; }
                }
                else if (toolStr == "Denoise")
                {
                    ProcessingMessage = null;
                    IsProcessing = true;
                    _processingCts = new System.Threading.CancellationTokenSource();
                    var ct = _processingCts.Token;
                    try
                    {
                        var input = CurrentImage;
                        float th = DenoiseThreshold;
                        float sf = DenoiseSoftness;
                        var res = await Task.Run(() => ImageProcessor.Denoise(input, th, sf), ct);
                        PreviewImage = res;
                    }
                    catch (OperationCanceledException) { }
                    finally { IsProcessing = false; _processingCts?.Dispose(); _processingCts = null; }
                }
            }
            catch (Exception ex)
            {
                DiagnosticsManager.LogException(ex, "PreviewCommand error");
            }
        });

        // Single entry for the model-backed tools. The parameter string picks the branch and also
        // becomes the history label; an unknown name runs nothing and pushes nothing.
        AiCommand = new RelayCommand(async tool => {
            if (CurrentImage == null) return;
            if (IsProcessing) return;
            
            string t = tool?.ToString() ?? "";
            DiagnosticsManager.Log("AiCommand started. Tool: " + t);
            ProcessingMessage = "AI is processing...";
            IsProcessing = true;
            _processingCts = new System.Threading.CancellationTokenSource();
            var ct = _processingCts.Token;
            try
            {
                SKBitmap? result = null;
                var input = CurrentImage;
            
                // With a selection, only its box is analysed and the result is a full-size
                // transparent bitmap holding the subject at its place; without one,
                // RemoveBackground handles the whole image.
                if (t == "Cutout")
                {
                    result = await Task.Run(() => {
                        try
                        {
                            // Without the cutout model loaded, the result is null and nothing is
                            // pushed.
                            if (!_modelManager.IsBiRefNetLoaded) return null;
                            
                            if (Selection.HasValue || (SelectionPath != null && SelectionPath.Length > 2))
                            {
                                SKRectI r;
                                if (Selection.HasValue)
                                {
                                    var s = Selection.Value;
                                    r = new SKRectI((int)s.X, (int)s.Y, (int)(s.X + s.Width), (int)(s.Y + s.Height));
                                }
                                else
                                {
                                    float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
                                    foreach (var p in SelectionPath!)
                                    {
                                        if (p.X < minX) minX = (float)p.X;
                                        if (p.Y < minY) minY = (float)p.Y;
                                        if (p.X > maxX) maxX = (float)p.X;
                                        if (p.Y > maxY) maxY = (float)p.Y;
                                    }
                                    // Floor and Ceiling make the box cover every path point
                                    // completely, so the path mask is not clipped at its edges.
                                    r = new SKRectI((int)Math.Floor(minX), (int)Math.Floor(minY), (int)Math.Ceiling(maxX), (int)Math.Ceiling(maxY));
                                }
                                
                                r = SKRectI.Intersect(r, new SKRectI(0, 0, input.Width, input.Height));
                                if (r.Width <= 0 || r.Height <= 0) return null;

                                using var crop = ImageProcessor.Crop(input, r);
                                ct.ThrowIfCancellationRequested();

                                using var subjectMask = _modelManager.GetSubjectMask(crop, 0.5f, ct);
                                ct.ThrowIfCancellationRequested();

                                if (subjectMask == null) return null;

                                // If selection path exists, intersect subject mask with the path
                                if (SelectionPath != null)
                                {
                                    // The path mask is crop-sized, with points shifted by the
                                    // box's top-left, as in PickUp.
                                    using var pathMask = new SKBitmap(r.Width, r.Height, SKColorType.Alpha8, SKAlphaType.Premul);
                                    using (var canvas = new SKCanvas(pathMask))
                                    {
                                        canvas.Clear(SKColors.Transparent);
                                        using var paint = new SKPaint { Color = SKColors.White, Style = SKPaintStyle.Fill, IsAntialias = true };
                                        using var path = new SKPath();
                                        path.MoveTo((float)(SelectionPath[0].X - r.Left), (float)(SelectionPath[0].Y - r.Top));
                                        for (int i = 1; i < SelectionPath.Length; i++)
                                            path.LineTo((float)(SelectionPath[i].X - r.Left), (float)(SelectionPath[i].Y - r.Top));
                                        canvas.DrawPath(path, paint);
                                    }
                                    
                                    // DstIn keeps the subject mask only where the path mask is
                                    // opaque, so the cutout never extends past the drawn outline.
                                    using var intersectionCanvas = new SKCanvas(subjectMask);
                                    using var intPaint = new SKPaint { BlendMode = SKBlendMode.DstIn };
                                    intersectionCanvas.DrawBitmap(pathMask, 0, 0, intPaint);
                                }

                                // Apply mask to original cropped image to have transparent areas
                                using var maskedCrop = ImageProcessor.ApplyMask(crop, subjectMask);
                                
                                // Create full size result with transparency
                                var fullResult = new SKBitmap(new SKImageInfo(input.Width, input.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
                                using (var canvas = new SKCanvas(fullResult))
                                {
                                    canvas.Clear(SKColors.Transparent);
                                    canvas.DrawBitmap(maskedCrop, r.Left, r.Top);
                                }
                                
                                return fullResult;
                            }
                            
                            return _modelManager.RemoveBackground(input, ct);
                        }
                        catch (OperationCanceledException) { return null; }
                    }, ct);
                }
                else if (t == "Upscale")
                {
                    // The Real-ESRGAN engine is external. When it is missing, the user is told and
                    // no step is pushed.
                    if (!_modelManager.IsRealEsrganLoaded) {
                        MessageBox.Show("Real-ESRGAN engine not found. Please ensure it is installed in engines/realesrgan/.");
                    } else {
                        // UpscaleAsync is awaited directly, not wrapped in Task.Run, and receives
                        // the shared token.
                        result = await _modelManager.UpscaleAsync(input, UpscaleScale, ct);
                    }
                }
                else if (t == "Erase")
                {
                    // Without a selection this branch does nothing and result stays null.
                    if (Selection.HasValue || (SelectionPath != null && SelectionPath.Length > 2))
                    {
                        // The method and colour are captured on the UI thread before the
                        // background work starts.
                        string eMethod = EraseMethod; // Capture current method
                        var canvasColor = CanvasColor;
                        result = await Task.Run(() => {
                            try
                            {
                                if (eMethod == "Simple")
                                {
                                    var simpleResult = input.Copy();
                                    using (var canvas = new SKCanvas(simpleResult))
                                    {
                                        using var paint = new SKPaint { Color = canvasColor };
                                        // Save and Restore bracket the clip so it applies only to
                                        // the Clear below.
                                        canvas.Save();
                                        using var path = new SKPath();
                                        if (Selection.HasValue)
                                        {
                                            var rect = Selection.Value;
                                            // AddRect takes left, top, right and bottom, so the
                                            // Rect's width and height are added here, unlike the
                                            // DrawRect calls elsewhere.
                                            path.AddRect(new SKRect((float)rect.X, (float)rect.Y, (float)(rect.X + rect.Width), (float)(rect.Y + rect.Height)));
                                        }
                                        else if (SelectionPath != null)
                                        {
                                            path.MoveTo((float)SelectionPath[0].X, (float)SelectionPath[0].Y);
                                            for (int i = 1; i < SelectionPath.Length; i++)
                                                path.LineTo((float)SelectionPath[i].X, (float)SelectionPath[i].Y);
                                            // The path is closed explicitly for the clip, unlike
                                            // the mask drawing elsewhere, so the fill region is
                                            // well defined.
                                            path.Close();
                                        }
                                        // Clearing inside a clip replaces the pixels, alpha
                                        // included, rather than blending over them. Antialiasing
                                        // is off here, so the edge is hard.
                                        canvas.ClipPath(path, SKClipOperation.Intersect, false);
                                        canvas.Clear(canvasColor);
                                        canvas.Restore();
                                    }
                                    return simpleResult;
                                }

                                // AI MAT
                                SKRectI r;
                                if (Selection.HasValue)
                                {
                                    var s = Selection.Value;
                                    r = new SKRectI((int)s.X, (int)s.Y, (int)(s.X + s.Width), (int)(s.Y + s.Height));
                                }
                                else
                                {
                                    float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
                                    foreach (var p in SelectionPath!)
                                    {
                                        if (p.X < minX) minX = (float)p.X;
                                        if (p.Y < minY) minY = (float)p.Y;
                                        if (p.X > maxX) maxX = (float)p.X;
                                        if (p.Y > maxY) maxY = (float)p.Y;
                                    }
                                    r = new SKRectI((int)Math.Floor(minX), (int)Math.Floor(minY), (int)Math.Ceiling(maxX), (int)Math.Ceiling(maxY));
                                }
                                
                                r = SKRectI.Intersect(r, new SKRectI(0, 0, input.Width, input.Height));
                                if (r.Width <= 0 || r.Height <= 0) return null;

                                // The repair mask is full-size and starts transparent, so Repair
                                // treats only what is drawn into it below.
                                var mask = new SKBitmap(input.Width, input.Height, SKColorType.Alpha8, SKAlphaType.Premul);
                                using (var canvas = new SKCanvas(mask))
                                {
                                    canvas.Clear(SKColors.Transparent);
                                    // IsSmartSelect narrows the repair area to the subject found
                                    // inside the selection's box.
                                    if (IsSmartSelect)
                                    {
                                        using var cropped = ImageProcessor.Crop(input, r);
                                        ct.ThrowIfCancellationRequested();
                                        using var subjectMask = _modelManager.GetSubjectMask(cropped, 0.5f, ct);
                                        ct.ThrowIfCancellationRequested();
                                        if (subjectMask != null)
                                        {
                                            // The subject mask is placed at the crop offset in the
                                            // full-size repair mask.
                                            canvas.DrawBitmap(subjectMask, r.Left, r.Top);
                                            if (SelectionPath != null)
                                            {
                                                // With a path, the smart mask is narrowed to the
                                                // path with DstIn, as in Cutout.
                                                using var pathMask = CreateSelectionMask(input.Width, input.Height, 0);
                                                using var intPaint = new SKPaint { BlendMode = SKBlendMode.DstIn };
                                                canvas.DrawBitmap(pathMask, 0, 0, intPaint);
                                            }
                                        }
                                        else 
                                        {
                                            // If the model finds nothing, the plain selection is
                                            // repaired instead.
                                            using var pathMask = CreateSelectionMask(input.Width, input.Height, 0);
                                            canvas.DrawBitmap(pathMask, 0, 0);
                                        }
                                    }
                                    else
                                    {
                                        // No Smart Select: just use the selection
                                        using var pathMask = CreateSelectionMask(input.Width, input.Height, 0);
                                        canvas.DrawBitmap(pathMask, 0, 0);
                                    }
                                }

                                var resultBitmap = _modelManager.Repair(input, mask, ct);
                                ct.ThrowIfCancellationRequested();
                                mask.Dispose();
                                return resultBitmap;
                            }
                            catch (OperationCanceledException) { return null; }
                        }, ct);
                    }
                }
                else if (t == "Deblur")
                {
                    result = await Task.Run(() => {
                        try
                        {
                            // With no deblur model the result is null and nothing happens, without
                            // the message Upscale shows.
                            if (!_modelManager.IsDeblurLoaded) return null;
                            return _modelManager.Deblur(input, ct);
                        }
                        catch (OperationCanceledException) { return null; }
                    }, ct);
                }

                if (result != null)
                {
                    // The tool name is the history label.
                    _history.Push(result, t, _history.CurrentExif);
                    // Upscaling changes the image size, so the old selection coordinates no longer
                    // match and are cleared.
                    if (t == "Upscale")
                    {
                        Selection = null;
                        SelectionPath = null;
                    }
                    
                    if (t == "Cutout")
                    {
                        // Set after Push, because Push's history handler turns IsCutoutActive off.
                        IsCutoutActive = true;
                    }
                    DiagnosticsManager.Log("AiCommand '" + t + "' completed successfully.");
                }
            }
            catch (OperationCanceledException)
            {
                DiagnosticsManager.Log("AiCommand '" + t + "' cancelled.");
            }
            catch (Exception ex)
            {
                DiagnosticsManager.LogException(ex, "AiCommand '" + t + "' failed");
                // Unlike Blur, Brightness, FindObject and ApplyMove, failures here are also shown
                // to the user.
                System.Windows.MessageBox.Show($"An error occurred during AI processing: {ex.Message}", "AI Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsProcessing = false;
                _processingCts?.Dispose();
                _processingCts = null;
            }
        });
    }

    /// <summary>
    /// Undo and Redo only move the history; the Current handler wired in the constructor updates
    /// the image, sliders and histogram.
    /// </summary>
    private void Undo() 
    { 
        DiagnosticsManager.Log("Undo requested.");
        _history.Undo();
    }
    private void Redo() 
    { 
        DiagnosticsManager.Log("Redo requested.");
        _history.Redo(); 
    }
    private void ShowAbout()
    {
        var about = new AboutWindow(autoCheck: false) { Owner = Application.Current.MainWindow };
        about.ShowDialog();
    }
    /// <summary>
    /// Writes the backing fields rather than the setters, each of which would start UpdatePreview;
    /// one notification per property follows. Blur, sharpen, denoise, rotation and annotation
    /// values, among others, are not reset.
    /// </summary>
    private void ResetAdjustmentParameters()
    {
        _brightnessAmount = 0f;
        _brightnessFeather = 0f;
        _contrastAmount = 3f;
        _contrastMidpoint = 50f;
        _colourBrightness = 100f;
        _colourSaturation = 100f;
        _colourHue = 100f;
        // Clearing the preview disposes it and recomputes the histogram from CurrentImage.
        PreviewImage = null;
        
        OnPropertyChanged(nameof(BrightnessAmount));
        OnPropertyChanged(nameof(BrightnessFeather));
        OnPropertyChanged(nameof(ContrastAmount));
        OnPropertyChanged(nameof(ContrastMidpoint));
        OnPropertyChanged(nameof(ColourBrightness));
        OnPropertyChanged(nameof(ColourSaturation));
        OnPropertyChanged(nameof(ColourHue));
    }

    private void UpdateHistogram()
    {
        // The histogram follows the preview when there is one, so it shows what is on screen.
        var targetBitmap = PreviewImage ?? CurrentImage;
        if (targetBitmap == null)
        {
            HistogramData = null;
            return;
        }
        HistogramData = ImageProcessor.GetHistogram(targetBitmap);
    }

    /// <summary>
    /// Decodes the file with ImageMagick, keeps its EXIF profile, and resets history to a copy of
    /// the bitmap. Errors are logged and shown in a message box; _loadedExtension has already been
    /// updated when a decode fails.
    /// </summary>
    public void LoadImage(string path)
    {
        DiagnosticsManager.Log("LoadImage started. Path: " + path);
        try
        {
            // Lower-cased so SaveFileAs treats ".JPG" the same as ".jpg".
            _loadedExtension = Path.GetExtension(path).ToLowerInvariant();
            using var magickImage = new MagickImage(path);
            // The EXIF profile is stored with the history step and written back by SaveToPath.
            var exif = magickImage.GetExifProfile();
            var bmp = ImageProcessor.MagickImageToSKBitmap(magickImage);
            // The path is cleared on load on purpose, so the first Save asks for a destination.
            // The open filter accepts raw formats that the save filter cannot write.
            CurrentFilePath = null;
            OriginalImage = bmp;
            Selection = null;
            SelectionPath = null;
            // The floating object belongs to the old image, so it is freed before the history
            // reset.
            ClearMovingState();
            // History gets its own copy of the bitmap, while OriginalImage keeps the decoded one,
            // so later history disposals cannot touch OriginalImage.
            _history.Reset(bmp.Copy(), "Open", exif);
            
            // Initialize annotation position to center of image
            AnnotatePosition = new Point(bmp.Width / 2.0, bmp.Height / 2.0);
            DiagnosticsManager.Log("LoadImage completed successfully.");
        }
        catch (Exception ex)
        {
            DiagnosticsManager.LogException(ex, "LoadImage failed");
            MessageBox.Show("Error loading image: " + ex.Message, "Load Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OpenFile()
    {
        var openFileDialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Images|*.png;*.jpg;*.jpeg;*.webp;*.avif;*.tiff;*.bmp;*.dng;*.crw;*.cr2;*.cr3;*.nef;*.arw;*.sr2;*.srf;*.orf;*.nrw;*.rw2;*.pef;*.raf;*.x3f"
        };
        
        // Cancelling the dialog leaves the current image unchanged.
        if (openFileDialog.ShowDialog() == true)
        {
            LoadImage(openFileDialog.FileName);
        }
    }

    /// <summary>
    /// Builds a full-size Rgba8888 mask, white inside the selection and transparent outside. The
    /// caller owns and disposes the returned bitmap.
    /// </summary>
    private SKBitmap CreateSelectionMask(int width, int height, float feather)
    {
        var mask = new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Premul);
        using (var canvas = new SKCanvas(mask))
        {
            canvas.Clear(SKColors.Transparent);
            using var paint = new SKPaint { Color = SKColors.White, Style = SKPaintStyle.Fill, IsAntialias = true };
            // A rectangle takes precedence over a path when both are set. With neither, the mask
            // stays fully transparent.
            if (Selection.HasValue)
            {
                var r = Selection.Value;
                canvas.DrawRect((float)r.X, (float)r.Y, (float)r.Width, (float)r.Height, paint);
            }
            else if (SelectionPath != null)
            {
                using var path = new SKPath();
                // Callers reach this only with a rectangle or a path of three or more points, so
                // index 0 exists.
                path.MoveTo((float)SelectionPath[0].X, (float)SelectionPath[0].Y);
                for (int i = 1; i < SelectionPath.Length; i++)
                    path.LineTo((float)SelectionPath[i].X, (float)SelectionPath[i].Y);
                canvas.DrawPath(path, paint);
            }
        }

        // A feather of zero or less returns the hard mask. Otherwise the hard mask is freed and
        // only the feathered copy is returned.
        if (feather > 0)
        {
            var feathered = ImageProcessor.FeatherMask(mask, feather);
            mask.Dispose();
            return feathered;
        }
        return mask;
    }

    /// <summary>
    /// Writes to the last Save As path, or prompts when there is none.
    /// </summary>
    private void SaveFile()
    {
        // With no file path yet (a freshly opened or pasted image), Save falls through to Save As,
        // so the loaded source file is not overwritten silently.
        if (string.IsNullOrEmpty(CurrentFilePath))
        {
            SaveFileAs();
            return;
        }
        
        SaveToPath(CurrentFilePath);
    }

    /// <summary>
    /// Shows the save dialog with the loaded format preselected; nothing is saved if it is
    /// cancelled.
    /// </summary>
    private void SaveFileAs()
    {
        if (CurrentImage == null) return;

        var saveFileDialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "PNG Image|*.png|JPEG Image|*.jpg|WebP Image|*.webp|AVIF Image|*.avif|TIFF Image|*.tiff;*.tif|BMP Image|*.bmp"
        };

        // FilterIndex is 1-based and must follow the order of the Filter string above. The save
        // dialog defaults to the format the image was loaded in.
        switch (_loadedExtension)
        {
            case ".jpg":
            case ".jpeg":
                saveFileDialog.FilterIndex = 2;
                break;
            case ".webp":
                saveFileDialog.FilterIndex = 3;
                break;
            case ".avif":
                saveFileDialog.FilterIndex = 4;
                break;
            case ".tif":
            case ".tiff":
                saveFileDialog.FilterIndex = 5;
                break;
            case ".bmp":
                saveFileDialog.FilterIndex = 6;
                break;
            default:
                saveFileDialog.FilterIndex = 1;
                break;
        }

        if (saveFileDialog.ShowDialog() == true)
        {
            // The chosen path becomes CurrentFilePath, so later Save calls write there without
            // asking.
            CurrentFilePath = saveFileDialog.FileName;
            SaveToPath(CurrentFilePath);
        }
    }

    /// <summary>
    /// Writes CurrentImage through ImageMagick. The extension decides whether transparency is
    /// flattened and whether a quality prompt appears.
    /// </summary>
    private void SaveToPath(string path)
    {
        if (CurrentImage == null) return;
        DiagnosticsManager.Log("SaveToPath started. Path: " + path);
        
        var targetBitmap = CurrentImage;
        // JPEG, WebP and AVIF get the quality prompt; PNG, TIFF and BMP are written without one.
        bool isLossy = path.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
                       path.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) ||
                       path.EndsWith(".webp", StringComparison.OrdinalIgnoreCase) ||
                       path.EndsWith(".avif", StringComparison.OrdinalIgnoreCase);

        bool isFlattenableFormat = path.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
                                   path.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase);

        // JPEG has no alpha, so transparency is flattened onto the canvas colour instead of being
        // written out directly.
        if (isFlattenableFormat)
        {
            // An opaque bitmap of the same size is cleared to CanvasColor and the image drawn over
            // it, so transparent pixels take the canvas colour.
            targetBitmap = new SKBitmap(CurrentImage.Width, CurrentImage.Height, SKColorType.Rgba8888, SKAlphaType.Opaque);
            using (var canvas = new SKCanvas(targetBitmap))
            {
                canvas.Clear(CanvasColor);
                canvas.DrawBitmap(CurrentImage, 0, 0);
            }
        }

        // Conversion happens before any dispose below, so the flattened copy is still valid when
        // read.
        var magickImage = ImageProcessor.SKBitmapToMagickImage(targetBitmap);
        try
        {
            if (isLossy)
            {
                // Only the flattened copy is freed. Its pixels are already copied into
                // magickImage, and CurrentImage belongs to history.
                if (isFlattenableFormat) targetBitmap.Dispose(); // Don't dispose CurrentImage!
                
                var dialog = new ImageQualityDialog
                {
                    Owner = Application.Current.MainWindow
                };
                if (dialog.ShowDialog() == true)
                {
                    // The dialog's quality is cast to uint for ImageMagick's Quality property.
                    magickImage.Quality = (uint)dialog.Quality;
                }
                else
                {
                    // Cancelling the quality dialog aborts the save. The finally block still
                    // disposes magickImage.
                    return; // Cancelled
                }
            }

            // The EXIF profile of the current history step is written, so "No EXIF" steps save
            // without one.
            var exif = _history.CurrentExif;
            if (exif != null)
            {
                magickImage.SetProfile(exif);
            }

            magickImage.Write(path);
            DiagnosticsManager.Log("SaveToPath completed successfully.");
        }
        finally
        {
            magickImage.Dispose();
        }
    }

    /// <summary>
    /// Encodes to PNG in memory and hands a WPF BitmapImage to the clipboard.
    /// </summary>
    private void CopyToClipboard()
    {
        if (CurrentImage == null) return;
        // Use PNG to preserve transparency
        using var img = SKImage.FromBitmap(CurrentImage);
        using var data = img.Encode(SKEncodedImageFormat.Png, 100);
        using var ms = new MemoryStream();
        data.SaveTo(ms);
        ms.Position = 0;

        var bitmapImage = new BitmapImage();
        bitmapImage.BeginInit();
        bitmapImage.StreamSource = ms;
        // OnLoad decodes the stream at once, so the image stays valid after the stream is disposed
        // when the method returns.
        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
        bitmapImage.EndInit();
        System.Windows.Clipboard.SetImage(bitmapImage);
    }

    /// <summary>
    /// Encodes the bitmap as PNG and returns the bytes as a Base64 string.
    /// </summary>
    private string ConvertBitmapToBase64(SKBitmap bitmap)
    {
        using var img = SKImage.FromBitmap(bitmap);
        using var data = img.Encode(SKEncodedImageFormat.Png, 100);
        return Convert.ToBase64String(data.ToArray());
    }

    /// <summary>
    /// Clipboard images start a fresh history. Unlike LoadImage, the bitmap is handed to history
    /// without copying, and OriginalImage is left as it was.
    /// </summary>
    private void PasteFromClipboard()
    {
        var bmp = ClipboardHelper.GetImage();
        if (bmp != null)
        {
            Selection = null;
            SelectionPath = null;
            ClearMovingState();
            CurrentFilePath = null;
            // Pasted images have no source format, so Save As defaults to PNG, which keeps
            // transparency.
            _loadedExtension = ".png";
            _history.Reset(bmp, "Paste");
            AnnotatePosition = new Point(bmp.Width / 2.0, bmp.Height / 2.0);
        }
    }
    
    /// <summary>
    /// Mirrors the history's Current. The history handler bypasses this setter, and assigning
    /// through it does not push to history.
    /// </summary>
    public SKBitmap? CurrentImage
    {
        get => _currentImage;
        set { 
            // Replacing the image drops any selection and cutout state, since their coordinates
            // may not fit the new bitmap.
            _currentImage = value; 
            Selection = null; 
            SelectionPath = null;
            IsCutoutActive = false; 
            OnPropertyChanged(nameof(CurrentImage)); 
            UpdateHistogram();
        }
    }
    /// <summary>
    /// Set by LoadImage to the decoded bitmap; paste leaves it unchanged.
    /// </summary>
    public SKBitmap? OriginalImage { get; set; }
    public string ActiveTool 
    { 
        get => _activeTool;
        set 
        { 
            _activeTool = value; 
            // Entering Rotate always starts from zero, so a stale angle from an earlier session is
            // not previewed.
            if (value == "Rotate") RotationAngle = 0;
            if (value == "Canvas Resize" && CurrentImage != null)
            {
                // Backing fields are written directly because the public setters recompute margins
                // from each other. Setting them one by one here would pass through half-updated
                // states.
                _canvasWidth = CurrentImage.Width;
                _canvasHeight = CurrentImage.Height;
                _canvasMarginTop = 0;
                _canvasMarginBottom = 0;
                _canvasMarginLeft = 0;
                _canvasMarginRight = 0;
                _canvasCentreH = true;
                _canvasCentreV = true;
                OnPropertyChanged(nameof(CanvasWidth));
                OnPropertyChanged(nameof(CanvasHeight));
                OnPropertyChanged(nameof(CanvasMarginTop));
                OnPropertyChanged(nameof(CanvasMarginBottom));
                OnPropertyChanged(nameof(CanvasMarginLeft));
                OnPropertyChanged(nameof(CanvasMarginRight));
                OnPropertyChanged(nameof(CanvasCentreH));
                OnPropertyChanged(nameof(CanvasCentreV));
            }
            // Every tool switch drops the preview, selection, floating object, cutout flag and
            // distortion points, so no state from one tool leaks into the next.
            PreviewImage = null;
            Selection = null;
            SelectionPath = null;
            ClearMovingState();
            IsCutoutActive = false;
            DistortPoints = new ObservableCollection<Point>();
            LensDistortionAmount = 0;
            
            // Perspective is the default mode for any tool other than Distort. Reselecting Distort
            // keeps whatever mode was chosen.
            if (value != "Distort")
            {
                DistortMode = "Perspective";
            }

            OnPropertyChanged(nameof(ActiveTool));
            // UpdatePreview runs last, so the new tool's live preview, if it has one, is rendered
            // from the freshly reset state.
            UpdatePreview();
        } 
    }
    
    private void ClearMovingState()
    {
        // Backing fields are disposed and cleared before notifying, so bindings never see a
        // disposed bitmap through MovingBitmap.
        _movingBitmap?.Dispose();
        _movingBitmap = null;
        
        _movingSourceMask?.Dispose();
        _movingSourceMask = null;

        // Offset and scale go through their setters so bound controls reset along with the
        // disposed bitmap.
        MovingOffset = new Point(0, 0);
        MovingScale = 1f;
        OnPropertyChanged(nameof(MovingBitmap));
        OnPropertyChanged(nameof(IsMoving));
    }

    /// <summary>
    /// Called from setters and from ActiveTool. Without an image it returns before touching the
    /// token or the preview.
    /// </summary>
    private void UpdatePreview()
    {
        if (CurrentImage == null) return;
        
        DiagnosticsManager.Log("UpdatePreview started. ActiveTool: " + ActiveTool);
        // Each call cancels the previous preview token. A background render that finishes after a
        // newer request therefore discards its bitmap instead of overwriting the newer preview.
        _previewCts?.Cancel();
        _previewCts = new System.Threading.CancellationTokenSource();
        var token = _previewCts.Token;

        try
        {
            if (ActiveTool == "Brightness" || ActiveTool == "Contrast" || ActiveTool == "Colour" || ActiveTool == "Annotate")
            {
                // Slider values are copied on the UI thread before Task.Run, so the render works
                // on one consistent set even if sliders keep moving.
                string tool = ActiveTool;
                bool hasSelection = Selection.HasValue || (SelectionPath != null && SelectionPath.Length > 2);
                var input = CurrentImage;
                float brightness = BrightnessAmount;
                float bFeather = BrightnessFeather;
                float contrast = ContrastAmount;
                float midpoint = ContrastMidpoint;
                float colB = ColourBrightness;
                float colS = ColourSaturation;
                float colH = ColourHue;

                // The task is not awaited, so the catch blocks around it only see errors raised
                // while starting it; render errors are logged inside the lambda.
                Task.Run(() => {
                    try 
                    {
                        SKBitmap? result = null;
                        if (tool == "Brightness")
                        {
                            if (hasSelection)
                            {
                                // CreateSelectionMask reads Selection and SelectionPath, which
                                // belong to the UI thread, so it is marshalled through the
                                // dispatcher.
                                using var mask = Application.Current.Dispatcher.Invoke(() => CreateSelectionMask(input.Width, input.Height, bFeather));
                                if (mask != null)
                                {
                                    using var adjusted = ImageProcessor.AdjustBrightness(input, brightness / 100f);
                                    result = ImageProcessor.CompositeWithMask(input, adjusted, mask);
                                }
                            }
                            else
                            {
                                result = ImageProcessor.AdjustBrightness(input, brightness / 100f);
                            }
                        }
                        else if (tool == "Contrast")
                        {
                            result = ImageProcessor.Contrast(input, contrast, midpoint);
                        }
                        else if (tool == "Colour")
                        {
                            result = ImageProcessor.Modulate(input, colB, colS, colH);
                        }
                        else if (tool == "Annotate")
                        {
                            var dispatcher = Application.Current.Dispatcher;
                            // Annotation properties are read one by one through the dispatcher
                            // because this lambda runs on a pool thread.
                            string annText = dispatcher.Invoke(() => AnnotateText);
                            Point? annPos = dispatcher.Invoke(() => AnnotatePosition);
                            string? annFont = dispatcher.Invoke(() => AnnotateFont);
                            double annSize = dispatcher.Invoke(() => AnnotatePointSize);
                            string? annFamily = dispatcher.Invoke(() => AnnotateFontFamily);
                            TextAlignment annAlign = dispatcher.Invoke(() => AnnotateAlignment);
                            double annKern = dispatcher.Invoke(() => AnnotateKerning);
                            double annIsp = dispatcher.Invoke(() => AnnotateInterlineSpacing);
                            double annWsp = dispatcher.Invoke(() => AnnotateInterwordSpacing);
                            SKColor annFill = dispatcher.Invoke(() => AnnotateFillColor);
                            SKColor annStroke = dispatcher.Invoke(() => AnnotateStrokeColor);
                            double annSW = dispatcher.Invoke(() => AnnotateStrokeWidth);
                            SKColor annUnder = dispatcher.Invoke(() => AnnotateUnderColor);
                            double annRot = dispatcher.Invoke(() => AnnotateRotation);
                            double annSkewX = dispatcher.Invoke(() => AnnotateSkewX);
                            double annSkewY = dispatcher.Invoke(() => AnnotateSkewY);
                            double annWrap = dispatcher.Invoke(() => AnnotateWrapWidth);
                            bool annShadowEn = dispatcher.Invoke(() => AnnotateDropShadowEnabled);
                            int annShadowSz = dispatcher.Invoke(() => AnnotateDropShadowSize);
                            double annShadowBl = dispatcher.Invoke(() => AnnotateDropShadowBlur);
                            double annShadowTr = dispatcher.Invoke(() => AnnotateDropShadowTransparency);
                            SKColor annShadowCol = dispatcher.Invoke(() => AnnotateDropShadowColor);
                            // Gravity is always Northwest here, so the position acts as a top-left
                            // offset and AnnotateGravity does not affect the render.
                            result = ImageProcessor.Annotate(input, annText, Gravity.Northwest, (int)(annPos?.X ?? 0), (int)(annPos?.Y ?? 0), annFont ?? "", annSize, annFamily ?? "", annAlign, annKern, annIsp, annWsp, annFill, annStroke, annSW, annUnder, annRot, annSkewX, annSkewY, annWrap, annShadowEn, annShadowSz, annShadowBl, annShadowTr, annShadowCol);
                        }

                        // The token is checked after rendering, so a superseded render finishes
                        // its work and is then discarded instead of being interrupted.
                        if (!token.IsCancellationRequested)
                        {
                            Application.Current.Dispatcher.Invoke(() => PreviewImage = result);
                        }
                        else
                        {
                            // A cancelled render still produced a bitmap, which is freed because
                            // nothing else will take it.
                            result?.Dispose();
                        }
                    } 
                    catch (Exception ex) { DiagnosticsManager.LogException(ex, "Live Preview Error"); }
                }, token);
            }
            else if (ActiveTool == "Blur" || ActiveTool == "Sharpen" || ActiveTool == "Canvas Resize" || ActiveTool == "Rotate" || ActiveTool == "Denoise")
            {
                // Tools outside the live set clear any stale preview. They render previews through
                // PreviewCommand instead.
                PreviewImage = null; 
            }
            else 
            {
                // Any other tool, including Crop and the AI tools, also clears the preview.
                PreviewImage = null;
            }
        }
        catch (OperationCanceledException)
        {
            DiagnosticsManager.Log("UpdatePreview cancelled.");
        }
        catch (Exception ex)
        {
            DiagnosticsManager.LogException(ex, "UpdatePreview Error");
        }
    }
    public string DownloadStatus
    {
        get => _downloadStatus;
        set { _downloadStatus = value; OnPropertyChanged(nameof(DownloadStatus)); }
    }

    public double DownloadProgress
    {
        get => _downloadProgress;
        set { _downloadProgress = value; OnPropertyChanged(nameof(DownloadProgress)); }
    }

    public bool IsDownloading
    {
        get => _isDownloading;
        set { _isDownloading = value; OnPropertyChanged(nameof(IsDownloading)); }
    }

    /// <summary>
    /// Notifies IsBusyOverlayVisible too, since it is computed from this flag and
    /// ProcessingMessage.
    /// </summary>
    public bool IsProcessing 
    { 
        get => _isProcessing;
        set { _isProcessing = value; OnPropertyChanged(nameof(IsProcessing)); OnPropertyChanged(nameof(IsBusyOverlayVisible)); }
    }

    public string? ProcessingMessage 
    { 
        get => _processingMessage;
        set { _processingMessage = value; OnPropertyChanged(nameof(ProcessingMessage)); OnPropertyChanged(nameof(IsBusyOverlayVisible)); }
    }

    /// <summary>
    /// Quick jobs leave ProcessingMessage null, so they set IsProcessing without showing the
    /// overlay.
    /// </summary>
    public bool IsBusyOverlayVisible => IsProcessing && !string.IsNullOrEmpty(ProcessingMessage);

    /// <summary>
    /// Set after a Cutout push and cleared by any history change, tool switch or image replacement.
    /// </summary>
    public bool IsCutoutActive
    {
        get => _isCutoutActive;
        set { _isCutoutActive = value; OnPropertyChanged(nameof(IsCutoutActive)); }
    }
    /// <summary>
    /// All commands are assigned once in the constructor.
    /// </summary>
    public ICommand OpenCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand SaveAsCommand { get; }
    public ICommand CopyCommand { get; }
    public ICommand PasteCommand { get; }
    public ICommand UndoCommand { get; }
    public ICommand RedoCommand { get; }
    public ICommand QuitCommand { get; }
    public ICommand AboutCommand { get; }
    public ICommand SelectToolCommand { get; }
    public ICommand RotateCommand { get; }
    public ICommand AdjustRotationAngleCommand { get; }
    public ICommand BlurCommand { get; }
    public ICommand ResizeCommand { get; }

    /// <summary>
    /// Only "Perspective" and "Lens" make DistortCommand do work; switching to any tool other than
    /// Distort resets it to "Perspective".
    /// </summary>
    public string DistortMode
    {
        get => _distortMode;
        set { _distortMode = value; OnPropertyChanged(nameof(DistortMode)); }
    }

    public ObservableCollection<Point> DistortPoints
    {
        get => _distortPoints;
        set { _distortPoints = value; OnPropertyChanged(nameof(DistortPoints)); }
    }

    /// <summary>
    /// Reset to 0 on each tool switch and read by the Lens branch of DistortCommand.
    /// </summary>
    public double LensDistortionAmount
    {
        get => _lensDistortionAmount;
        set { _lensDistortionAmount = value; OnPropertyChanged(nameof(LensDistortionAmount)); }
    }

    public ICommand DistortCommand { get; }
    public ICommand ClearDistortPointsCommand { get; }
    public ICommand CanvasResizeCommand { get; }
    public ICommand CropCommand { get; }
    public ICommand BrightnessCommand { get; }
    public ICommand ContrastCommand { get; }
    public ICommand ColourCommand { get; }
    public ICommand AutoColourCommand { get; }
    public ICommand SharpenCommand { get; }
    public ICommand FlipCommand { get; }
    public ICommand DenoiseCommand { get; }
    public ICommand AnnotateCommand { get; }
    public ICommand AiCommand { get; }
    public ICommand PreviewCommand { get; }
    public ICommand FindObjectCommand { get; }
    public ICommand ApplyMoveCommand { get; }
    public ICommand PickUpSelectionCommand { get; }
    public ICommand CopyForInsertCommand { get; }
    public ICommand PasteFromCutoutCommand { get; }
    public ICommand NoExifCommand { get; }
    public ICommand AddImageFromFileCommand { get; }
    public ICommand PickColorCommand { get; }
    public ICommand BatchCommand { get; set; }
}
