namespace AIImageFix.Core;

/// <summary>
/// Handles cleanup of temporary files and updates.
/// </summary>
public static class CleanupUtility
{
    /// <summary>
    /// Performs all cleanup tasks.
    /// </summary>
    public static void Run()
    {
        // The three steps are independent; each catches its own errors, so a failure in one never
        // stops the others.
        CleanupUpdaterTemps();
        CleanupUpdateParts();
        CleanupInferenceTemps();
    }

    /// <summary>
    /// Cleans up temporary directories from previous updater runs.
    /// </summary>
    private static void CleanupUpdaterTemps()
    {
        try
        {
            var tempRoot = Path.GetTempPath();
            // Only directories matching the updater prefix are touched, so other programs' temp
            // folders are left alone.
            var dirs = Directory.GetDirectories(tempRoot, "AIImageFixUpdater_*");
            foreach (var dir in dirs)
            {
                try
                {
                    // Only delete if older than 24 hours to avoid race conditions with concurrent runs
                    if (Directory.GetCreationTime(dir) < DateTime.Now.AddDays(-1))
                    {
                        // Recursive delete removes the whole leftover tree in one call.
                        Directory.Delete(dir, true);
                        DiagnosticsManager.Log($"Cleaned up old updater temp dir: {dir}");
                    }
                }
                catch { /* Ignore errors for individual dirs */ }
            }
        }
        catch (Exception ex)
        {
            // Covers failures of the listing itself, such as an unreadable temp folder.
            DiagnosticsManager.LogException(ex, "Failed to cleanup updater temps");
        }
    }

    /// <summary>
    /// Cleans up stale .part files from interrupted downloads.
    /// </summary>
    private static void CleanupUpdateParts()
    {
        try
        {
            var updatesDir = PathHelper.GetUpdatesPath();
            if (Directory.Exists(updatesDir))
            {
                // Only partial downloads are removed; finished update files in the same folder are
                // kept.
                var partFiles = Directory.GetFiles(updatesDir, "*.part");
                foreach (var file in partFiles)
                {
                    try
                    {
                        // If it's older than 7 days, it's definitely stale
                        if (File.GetLastWriteTime(file) < DateTime.Now.AddDays(-7))
                        {
                            // A part file written to within the last 7 days survives, so a
                            // resumable download is not cut off.
                            File.Delete(file);
                            DiagnosticsManager.Log($"Cleaned up old update part: {file}");
                        }
                    }
                    catch { /* Ignore errors for individual files */ }
                }
            }
        }
        catch (Exception ex)
        {
            DiagnosticsManager.LogException(ex, "Failed to cleanup update parts");
        }
    }

    /// <summary>
    /// Cleans up stale temporary files from ONNX inference.
    /// </summary>
    private static void CleanupInferenceTemps()
    {
        try
        {
            var tempRoot = Path.GetTempPath();
            // Matches files, not directories, that start with the inference temp prefix.
            var tempFiles = Directory.GetFiles(tempRoot, "AIImageFix_upscale_*");
            foreach (var file in tempFiles)
            {
                try
                {
                    // Uses the same 24-hour margin as the updater directories, so files still in
                    // use by a running instance are kept.
                    if (File.GetCreationTime(file) < DateTime.Now.AddDays(-1))
                    {
                        File.Delete(file);
                        DiagnosticsManager.Log($"Cleaned up old inference temp file: {file}");
                    }
                }
                catch { /* Ignore errors for individual files */ }
            }
        }
        catch (Exception ex)
        {
            DiagnosticsManager.LogException(ex, "Failed to cleanup inference temps");
        }
    }
}
