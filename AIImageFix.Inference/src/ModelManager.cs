using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.ML.OnnxRuntime;
using SkiaSharp;
using AIImageFix.Core;

namespace AIImageFix.Inference;

/// <summary>
/// Runs the AI tools: BiRefNet (subject mask, cutout), LaMa (repair), the deblur model, Depth
/// Anything V2 (3D blur) and the Real-ESRGAN engine (upscale). The models arrive after start-up, so
/// each ONNX session is created the first time it is needed; a missing file or a failed load leaves
/// that model unloaded, and the next call tries again.
/// </summary>
public class ModelManager
{
    private const string BiRefNetFile = "birefnet.onnx";
    private const string LamaFile = "lama.onnx";
    private const string DeblurFile = "deblur.onnx";
    private const string DepthFile = "depth_anything_v2.onnx";
    private const string RealEsrganExe = "realesrgan-ncnn-vulkan.exe";

    private static readonly float[] ImageNetMean = { 0.485f, 0.456f, 0.406f };
    private static readonly float[] ImageNetStd = { 0.229f, 0.224f, 0.225f };
    private static readonly float[] NoMean = { 0f, 0f, 0f };
    private static readonly float[] NoStd = { 1f, 1f, 1f };
    private static readonly SKSamplingOptions Linear = new SKSamplingOptions(SKFilterMode.Linear);

    private readonly string _modelDir;
    private readonly string _engineDir;
    private readonly Dictionary<string, InferenceSession> _sessions = new();
    private readonly object _lock = new();

    public ModelManager(string modelDir, string engineDir)
    {
        _modelDir = modelDir;
        _engineDir = engineDir;
    }

    public bool IsBiRefNetLoaded => GetSession(BiRefNetFile) != null;
    public bool IsDeblurLoaded => GetSession(DeblurFile) != null;
    public bool IsRealEsrganLoaded => FindRealEsrgan() != null;

    /// <summary>
    /// An Alpha8 mask of the image's size: 255 where the foreground probability reaches threshold,
    /// 0 elsewhere. Null when BiRefNet is not loaded or no pixel reaches the threshold.
    /// </summary>
    public SKBitmap? GetSubjectMask(SKBitmap image, float threshold, CancellationToken ct)
    {
        var session = GetSession(BiRefNetFile);
        if (session == null) return null;
        ct.ThrowIfCancellationRequested();

        var (width, height) = InputSize(session, 0, image);
        var (logits, outWidth, outHeight) = Run(session, ct, (ToTensor(image, width, height, ImageNetMean, ImageNetStd), new long[] { 1, 3, height, width }));
        // Output [1,1,H,W] logits; the sigmoid gives the foreground probability.
        using var probability = ToAlpha8(logits, outWidth, outHeight, v => 1f / (1f + MathF.Exp(-v)));
        using var scaled = ImageProcessor.Resize(probability, image.Width, image.Height, Linear);
        ct.ThrowIfCancellationRequested();

        float cut = threshold * 255f;
        var mask = Threshold(scaled, v => v >= cut, out bool any);
        if (!any)
        {
            mask.Dispose();
            return null;
        }
        return mask;
    }

    /// <summary>
    /// The image with its background made transparent; null when no subject is found.
    /// </summary>
    public SKBitmap? RemoveBackground(SKBitmap image, CancellationToken ct)
    {
        using var mask = GetSubjectMask(image, 0.5f, ct);
        if (mask == null) return null;
        ct.ThrowIfCancellationRequested();
        return ImageProcessor.ApplyMask(image, mask);
    }

    /// <summary>
    /// LaMa fills the pixels where the mask's alpha is not 0; every other pixel stays as it was.
    /// </summary>
    public SKBitmap Repair(SKBitmap image, SKBitmap mask, CancellationToken ct)
    {
        var session = GetSession(LamaFile) ?? throw new InvalidOperationException($"The repair model ({LamaFile}) is not loaded.");
        ct.ThrowIfCancellationRequested();

        // Any coverage at all marks a pixel for filling.
        using var fillMask = Threshold(mask, v => v > 0, out _);
        var (width, height) = InputSize(session, 0, image);
        var imageTensor = ToTensor(image, width, height, NoMean, NoStd);
        using var scaledMask = ImageProcessor.Resize(fillMask, width, height, Linear);
        var maskTensor = scaledMask.Pixels.Select(c => c.Alpha > 0 ? 1f : 0f).ToArray();
        ct.ThrowIfCancellationRequested();

        var (output, outWidth, outHeight) = Run(session, ct,
            (imageTensor, new long[] { 1, 3, height, width }),
            (maskTensor, new long[] { 1, 1, height, width }));
        // Output [1,3,H,W] in 0..255.
        using var repaired = FromTensor(output, outWidth, outHeight, 1f, image);
        return ImageProcessor.CompositeWithMask(image, repaired, fillMask);
    }

    public SKBitmap Deblur(SKBitmap image, CancellationToken ct)
    {
        var session = GetSession(DeblurFile) ?? throw new InvalidOperationException($"The deblur model ({DeblurFile}) is not loaded.");
        ct.ThrowIfCancellationRequested();

        var (width, height) = InputSize(session, 0, image);
        var (output, outWidth, outHeight) = Run(session, ct, (ToTensor(image, width, height, NoMean, NoStd), new long[] { 1, 3, height, width }));
        // Output in 0..1; the image's own alpha is kept.
        using var sharp = FromTensor(output, outWidth, outHeight, 255f, image);
        return ImageProcessor.ApplyMask(sharp, image);
    }

    /// <summary>
    /// Blurs what lies outside the focus: pixels whose normalised depth (0 far, 1 near) is within dof
    /// of focusDepth stay sharp. With a mask, the blur stays inside it.
    /// </summary>
    public SKBitmap Apply3DBlur(SKBitmap image, float focusDepth, float blurAmount, float dof, SKBitmap? mask, CancellationToken ct)
    {
        var session = GetSession(DepthFile) ?? throw new InvalidOperationException($"The depth model ({DepthFile}) is not loaded.");
        ct.ThrowIfCancellationRequested();

        var (width, height) = InputSize(session, 0, image);
        var (depth, outWidth, outHeight) = Run(session, ct, (ToTensor(image, width, height, ImageNetMean, ImageNetStd), new long[] { 1, 3, height, width }));
        // Output [1,H,W] relative depth, larger = nearer, normalised to 0..1.
        float min = depth.Min(), range = depth.Max() - min;
        using var depthMap = ToAlpha8(depth, outWidth, outHeight, v => range > 0 ? (v - min) / range : 0f);
        using var scaledDepth = ImageProcessor.Resize(depthMap, image.Width, image.Height, Linear);
        using var outOfFocus = Threshold(scaledDepth, v => Math.Abs(v / 255f - focusDepth) > dof, out _);
        ct.ThrowIfCancellationRequested();

        using var blurred = ImageProcessor.Blur(image, blurAmount);
        ct.ThrowIfCancellationRequested();
        using var limited = mask != null ? ImageProcessor.CompositeWithMask(image, blurred, mask) : null;
        return ImageProcessor.CompositeWithMask(image, limited ?? blurred, outOfFocus);
    }

    /// <summary>
    /// Runs the Real-ESRGAN engine on a temporary PNG; null when the engine is missing or fails.
    /// Cancelling ends the engine process.
    /// </summary>
    public async Task<SKBitmap?> UpscaleAsync(SKBitmap image, int scale, CancellationToken ct)
    {
        string? exe = FindRealEsrgan();
        if (exe == null) return null;

        // The prefix lets CleanupUtility remove files left behind by a crash.
        string stem = Path.Combine(Path.GetTempPath(), "AIImageFix_upscale_" + Guid.NewGuid().ToString("N"));
        string inputPath = stem + "_in.png";
        string outputPath = stem + "_out.png";
        try
        {
            using (var data = image.Encode(SKEncodedImageFormat.Png, 100))
            using (var file = File.Create(inputPath))
            {
                data.SaveTo(file);
            }
            ct.ThrowIfCancellationRequested();

            var psi = new ProcessStartInfo(exe)
            {
                WorkingDirectory = Path.GetDirectoryName(exe)!,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true
            };
            psi.ArgumentList.Add("-i"); psi.ArgumentList.Add(inputPath);
            psi.ArgumentList.Add("-o"); psi.ArgumentList.Add(outputPath);
            psi.ArgumentList.Add("-s"); psi.ArgumentList.Add(scale.ToString());

            DiagnosticsManager.Log($"Upscale x{scale} with {exe}", "INFO");
            using var process = Process.Start(psi)!;
            var stderr = process.StandardError.ReadToEndAsync();
            try
            {
                await process.WaitForExitAsync(ct);
            }
            catch (OperationCanceledException)
            {
                process.Kill(true);
                throw;
            }

            if (process.ExitCode != 0 || !File.Exists(outputPath))
            {
                DiagnosticsManager.Log($"Real-ESRGAN failed ({process.ExitCode}): {await stderr}", "ERROR");
                return null;
            }
            return SKBitmap.Decode(outputPath);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            DiagnosticsManager.LogException(ex, "Upscale failed");
            return null;
        }
        finally
        {
            foreach (var path in new[] { inputPath, outputPath })
            {
                try { File.Delete(path); } catch { }
            }
        }
    }

    /// <summary>
    /// The engine sits in engineDir/realesrgan, directly or in a realesrgan-ncnn-vulkan* subfolder.
    /// </summary>
    private string? FindRealEsrgan()
    {
        string root = Path.Combine(_engineDir, "realesrgan");
        if (!Directory.Exists(root)) return null;
        return new[] { root }.Concat(Directory.GetDirectories(root, "realesrgan-ncnn-vulkan*"))
            .Select(dir => Path.Combine(dir, RealEsrganExe))
            .FirstOrDefault(File.Exists);
    }

    private InferenceSession? GetSession(string fileName)
    {
        lock (_lock)
        {
            if (_sessions.TryGetValue(fileName, out var cached)) return cached;

            string path = Path.Combine(_modelDir, fileName);
            if (!File.Exists(path))
            {
                DiagnosticsManager.Log($"Model not found: {path}", "WARN");
                return null;
            }
            try
            {
                using var options = new SessionOptions();
                options.AppendExecutionProvider_DirectML(0);
                var session = new InferenceSession(path, options);
                _sessions[fileName] = session;
                DiagnosticsManager.Log($"Model loaded: {path}", "INFO");
                return session;
            }
            catch (Exception ex)
            {
                DiagnosticsManager.LogException(ex, $"Failed to load model {path}");
                return null;
            }
        }
    }

    /// <summary>
    /// Width and height of an NCHW input; a dynamic dimension takes the image's own.
    /// </summary>
    private static (int Width, int Height) InputSize(InferenceSession session, int input, SKBitmap image)
    {
        var dims = session.InputMetadata[session.InputNames[input]].Dimensions;
        return (dims[3] > 0 ? dims[3] : image.Width, dims[2] > 0 ? dims[2] : image.Height);
    }

    /// <summary>
    /// Feeds the inputs by position and returns the first output with its last two dimensions.
    /// </summary>
    private static (float[] Data, int Width, int Height) Run(InferenceSession session, CancellationToken ct, params (float[] Data, long[] Shape)[] inputs)
    {
        var values = inputs.Select(i => OrtValue.CreateTensorValueFromMemory(i.Data, i.Shape)).ToList();
        try
        {
            using var runOptions = new RunOptions();
            using var outputs = session.Run(runOptions, session.InputNames.Take(values.Count).ToList(), values, new[] { session.OutputNames[0] });
            ct.ThrowIfCancellationRequested();
            var shape = outputs[0].GetTensorTypeAndShape().Shape;
            return (outputs[0].GetTensorDataAsSpan<float>().ToArray(), (int)shape[^1], (int)shape[^2]);
        }
        finally
        {
            foreach (var value in values) value.Dispose();
        }
    }

    /// <summary>
    /// NCHW float RGB of the image scaled to width x height, each channel as (v/255 - mean) / std.
    /// </summary>
    private static float[] ToTensor(SKBitmap image, int width, int height, float[] mean, float[] std)
    {
        using var scaled = ImageProcessor.Resize(image, width, height, Linear);
        var pixels = scaled.Pixels;
        int plane = width * height;
        var data = new float[3 * plane];
        for (int i = 0; i < plane; i++)
        {
            data[i] = (pixels[i].Red / 255f - mean[0]) / std[0];
            data[plane + i] = (pixels[i].Green / 255f - mean[1]) / std[1];
            data[2 * plane + i] = (pixels[i].Blue / 255f - mean[2]) / std[2];
        }
        return data;
    }

    /// <summary>
    /// An RGB bitmap from NCHW data times scale, at the image's size.
    /// </summary>
    private static SKBitmap FromTensor(float[] data, int width, int height, float scale, SKBitmap image)
    {
        int plane = width * height;
        var pixels = new SKColor[plane];
        for (int i = 0; i < plane; i++)
        {
            pixels[i] = new SKColor(ToByte(data[i] * scale), ToByte(data[plane + i] * scale), ToByte(data[2 * plane + i] * scale));
        }
        using var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul)) { Pixels = pixels };
        return ImageProcessor.Resize(bitmap, image.Width, image.Height, Linear);
    }

    /// <summary>
    /// An Alpha8 map of one value per pixel, each mapped to 0..1.
    /// </summary>
    private static SKBitmap ToAlpha8(float[] values, int width, int height, Func<float, float> map)
    {
        var bitmap = new SKBitmap(width, height, SKColorType.Alpha8, SKAlphaType.Premul);
        var span = bitmap.GetPixelSpan();
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                span[y * bitmap.RowBytes + x] = ToByte(map(values[y * width + x]) * 255f);
        return bitmap;
    }

    /// <summary>
    /// An Alpha8 mask of the same size: 255 where the source alpha passes the test, 0 elsewhere.
    /// </summary>
    private static SKBitmap Threshold(SKBitmap source, Func<byte, bool> test, out bool any)
    {
        var alpha = source.Pixels;
        var mask = new SKBitmap(source.Width, source.Height, SKColorType.Alpha8, SKAlphaType.Premul);
        var span = mask.GetPixelSpan();
        any = false;
        for (int y = 0; y < source.Height; y++)
            for (int x = 0; x < source.Width; x++)
            {
                bool pass = test(alpha[y * source.Width + x].Alpha);
                span[y * mask.RowBytes + x] = pass ? (byte)255 : (byte)0;
                any |= pass;
            }
        return mask;
    }

    private static byte ToByte(float v) => (byte)Math.Clamp(MathF.Round(v), 0f, 255f);
}
