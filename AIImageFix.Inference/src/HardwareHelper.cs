/*
 * Picks one display adapter to report by querying the WMI class Win32_VideoController. It prefers
 * NVIDIA- or AMD-named adapters with the most reported memory and caches that pick for the rest of
 * the process. Non-Windows systems and failed queries return fixed placeholder names with IsNvidia
 * false. Those results are not cached, so later calls try again.
 */
using System;
using System.Management;
using AIImageFix.Core;

namespace AIImageFix.Inference;

public static class HardwareHelper
{
    /// <summary>
    /// Null until a WMI query completes successfully; it is set only at the end of the try block.
    /// </summary>
    private static (string Name, bool IsNvidia)? _cachedGpuInfo;

    public static (string Name, bool IsNvidia) GetGpuInfo()
    {
        if (_cachedGpuInfo.HasValue)
        {
            return _cachedGpuInfo.Value;
        }

        if (!OperatingSystem.IsWindows())
        {
            return ("Non-Windows System", false);
        }

        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_VideoController");
            using var collection = searcher.Get();

            string bestName = "Unknown GPU";
            bool bestIsNvidia = false;
            // Starts at -1 so that an adapter reporting zero memory still counts as larger and can
            // be picked.
            long maxRam = -1;

            foreach (ManagementObject obj in collection)
            {
                using (obj)
                {
                    string name = obj["Name"]?.ToString() ?? "Unknown";
                    string nameLower = name.ToLowerInvariant();
                    long adapterRam = 0;
                    try
                    {
                        // A missing or unconvertible AdapterRAM value is swallowed and leaves the
                        // size at zero.
                        adapterRam = Convert.ToInt64(obj["AdapterRAM"]);
                    }
                    catch { }

                    // The vendor is inferred from substrings of the lower-cased name, so any name
                    // containing "rtx" also counts as NVIDIA.
                    bool isNvidia = nameLower.Contains("nvidia") || nameLower.Contains("geforce") || nameLower.Contains("quadro") || nameLower.Contains("tesla") || nameLower.Contains("rtx");
                    bool isAmd = nameLower.Contains("radeon") || nameLower.Contains("amd");

                    // Only vendor adapters compete on memory, and a tie keeps the earlier one;
                    // once anything is picked, non-vendor adapters are ignored. For example, an
                    // Intel adapter with 1 GB seen first is taken by the fallback, then a GeForce
                    // with 8 GB replaces it because 8 GB is larger.
                    if ((isNvidia || isAmd) && adapterRam > maxRam)
                    {
                        maxRam = adapterRam;
                        bestName = name;
                        bestIsNvidia = isNvidia;
                    }
                    else if (maxRam == -1 && adapterRam > maxRam)
                    {
                        // Fallback to whatever is available if no NVIDIA/AMD found yet
                        maxRam = adapterRam;
                        bestName = name;
                        bestIsNvidia = isNvidia;
                    }
                }
            }

            _cachedGpuInfo = (bestName, bestIsNvidia);
            return _cachedGpuInfo.Value;
        }
        catch (Exception ex)
        {
            DiagnosticsManager.LogException(ex, "GPU Info Detection failed.");
            // This failure result is returned without caching, so the next call queries WMI again.
            return ("GPU Detection Failed", false);
        }
    }
}
