/*
 * Declares the option sets for automatic colour correction, sharpening and resize sampling; each
 * enum here is a plain list of named choices.
 */
using System.Runtime.CompilerServices;

namespace AIImageFix.Core
{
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

    /// <summary>
    /// Samplings offered by the resize tool.
    /// </summary>
    public enum ResizeMethod
    {
        Nearest,
        Linear,
        BicubicSharp,
        BicubicSmooth
    }
}
