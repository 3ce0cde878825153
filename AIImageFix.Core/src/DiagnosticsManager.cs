using System.Diagnostics;

namespace AIImageFix.Core;

/// <summary>
/// Manages opt-in diagnostics and logging.
/// </summary>
public static class DiagnosticsManager
{
    /// <summary>
    /// These paths are fixed on first use of the class; changing the diagnostics path later has no
    /// effect here.
    /// </summary>
    private static readonly string LogDirectory = PathHelper.GetDiagnosticsPath();
    private static readonly string LogFilePath = Path.Combine(LogDirectory, "diagnostics.log");
    /// <summary>
    /// The marker file's presence alone carries the setting across restarts; its contents are never
    /// read.
    /// </summary>
    private static readonly string EnabledMarkerPath = Path.Combine(LogDirectory, "diagnostics.enabled");
    private static bool _enabled = false;
    private static readonly object _lock = new();

    /// <summary>
    /// Gets or sets whether diagnostics logging to file is enabled.
    /// Default is false.
    /// </summary>
    public static bool Enabled
    {
        get => _enabled;
        set
        {
            // Assigning the current value does nothing, so the marker is not rewritten and no
            // duplicate log line is added.
            if (_enabled != value)
            {
                // The flag is set before persisting, so it changes even when writing or deleting
                // the marker fails.
                _enabled = value;
                try
                {
                    lock (_lock)
                    {
                        if (!Directory.Exists(LogDirectory))
                        {
                            Directory.CreateDirectory(LogDirectory);
                        }

                        if (_enabled)
                        {
                            // The flag is already true here, so the following Log call writes
                            // instead of returning early.
                            File.WriteAllText(EnabledMarkerPath, "enabled");
                            // Log that we are enabling it
                            Log("Diagnostics enabled and persisted.");
                        }
                        else if (File.Exists(EnabledMarkerPath))
                        {
                            // Turning off keeps the existing log file; only the marker is removed.
                            File.Delete(EnabledMarkerPath);
                        }
                    }
                }
                catch (Exception) { 
                    // Ignore persistence errors
                }
            }
        }
    }

    /// <summary>
    /// Runs once, before any member is used, so the persisted setting is in place before the first
    /// Log call.
    /// </summary>
    static DiagnosticsManager()
    {
        try
        {
            if (File.Exists(EnabledMarkerPath))
            {
                _enabled = true;
            }
        }
        catch { /* Ignore errors on startup */ }

        // Hook into Trace system for debugging DLLs.
        Trace.Listeners.Add(new DiagnosticsTraceListener());

        // The listener is added even when disabled, because Enabled is checked per message and can
        // be switched on later.
        if (_enabled)
        {
            Log("Diagnostics initialized from persisted state.");
        }
    }

    /// <summary>
    /// Logs a message to the diagnostics file if enabled.
    /// </summary>
    public static void Log(string message, string level = "INFO")
    {
        // A cheap check before taking the lock, so disabled logging costs almost nothing.
        if (!Enabled)
        {
            return;
        }

        try
        {
            // The same lock as the Enabled setter, so appends and marker changes from several
            // threads never overlap.
            lock (_lock)
            {
                if (!Directory.Exists(LogDirectory))
                {
                    Directory.CreateDirectory(LogDirectory);
                }

                var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                var logLine = $"{timestamp} [{level}] {message}{Environment.NewLine}";
                File.AppendAllText(LogFilePath, logLine);
            }
        }
        catch (Exception)
        {
            // Silently fail if logging itself fails to avoid breaking the app
        }
    }

    /// <summary>
    /// Logs an exception with optional context.
    /// </summary>
    public static void LogException(Exception ex, string context = "")
    {
        // With no context the exception text is logged on its own, without a leading colon.
        Log(string.IsNullOrEmpty(context) ? ex.ToString() : $"{context}: {ex}", "ERROR");
    }

    /// <summary>
    /// Custom trace listener to capture DLL internal messages.
    /// </summary>
    private class DiagnosticsTraceListener : TraceListener
    {
        /// <summary>
        /// A per-thread guard: if logging itself emits a trace message, the listener returns
        /// instead of recursing.
        /// </summary>
        [ThreadStatic]
        private static bool _isLogging;

        public override void Write(string? message)
        {
            if (_isLogging) return;
            try
            {
                _isLogging = true;
                // Empty and null trace messages are dropped.
                if (DiagnosticsManager.Enabled && !string.IsNullOrEmpty(message))
                {
                    DiagnosticsManager.Log(message!, "TRACE");
                }
            }
            finally
            {
                _isLogging = false;
            }
        }

        public override void WriteLine(string? message)
        {
            if (_isLogging) return;
            try
            {
                _isLogging = true;
                if (DiagnosticsManager.Enabled && !string.IsNullOrEmpty(message))
                {
                    DiagnosticsManager.Log(message!, "TRACE");
                }
            }
            finally
            {
                _isLogging = false;
            }
        }
    }
}
