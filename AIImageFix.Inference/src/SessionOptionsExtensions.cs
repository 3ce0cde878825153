using System;
using Microsoft.ML.OnnxRuntime;
using AIImageFix.Core;

namespace AIImageFix.Inference;

public static class SessionOptionsExtensions
{
    /// <summary>
    /// Safely appends the DirectML execution provider.
    /// Call this before creating any InferenceSession that uses DML.
    /// </summary>
    public static void AppendExecutionProvider_DirectML(this SessionOptions options, int deviceId)
    {
        // Any failure is swallowed, so sessions still build on the default CPU provider; callers
        // get no signal.
        try
        {
            options.AppendExecutionProvider_DML(deviceId);
        }
        catch (Exception ex)
        {
            // Only the message is logged.
            DiagnosticsManager.Log($"DirectML EP failed: {ex.Message}. CPU only.", "WARN");
        }
    }
}
