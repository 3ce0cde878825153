using System.Runtime.CompilerServices;

namespace AIImageFix.Core
{
    /// <summary>
    /// Colour correction methods offered by the pipeline.
    /// </summary>
    public enum AutoColourMethod
    {
        AutoGamma,
        AutoLevel,
        Normalize,
        WhiteBalance
    }

    public enum SharpenMethod
    {
        Standard,
        Adaptive,
        UnsharpMask
    }
}
