/*
 * Decides whether a newer build is offered and fetches it, keeping its state as small files in the
 * updates folder. CheckForUpdatesAsync limits automatic checks to once a day plus a backoff that
 * doubles on each failure. It reads a JSON manifest, caches it, and on any failure falls back to
 * the last cached copy. Callers pass the returned UpdateInfo to DownloadUpdateAsync, which resumes
 * into a .part file, renames it, and accepts it only after both the SHA-256 and the Authenticode
 * checks pass. The interop types below exist only to hand WinVerifyTrust a file path.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

using System.Runtime.InteropServices;

namespace AIImageFix.Core
{
    public class UpdateManager
    {
        private const string ManifestUrl = "https://updates.example/update/stable.json";
        /// <summary>
        /// Resolved once, when the type is first used; the last-check time, the backoff and the
        /// cached manifest all live here, and downloads land here too.
        /// </summary>
        private static readonly string UpdateDir = PathHelper.GetUpdatesPath();
        private static readonly string LastCheckPath = Path.Combine(UpdateDir, "lastcheck.txt");
        private static readonly string BackoffPath = Path.Combine(UpdateDir, "backoff.txt");
        private static readonly string CachedManifestPath = Path.Combine(UpdateDir, "manifest.json");
        /// <summary>
        /// One client is shared by the manifest fetch and every download, so the 15-second timeout
        /// applies to both.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient 
        { 
            Timeout = TimeSpan.FromSeconds(15) 
        };

        /// <summary>
        /// VerifySignature treats a return of 0 as a trusted signature and any other value as
        /// failure.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern uint WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, WinTrustData pWVTData);

        /// <summary>
        /// Sequential layout maps the fields in declaration order, so their order must match the
        /// native structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class WinTrustData
        {
            /// <summary>
            /// Set to the marshaled size, which the native side expects in this first field.
            /// </summary>
            public uint cbStruct = (uint)Marshal.SizeOf<WinTrustData>();
            public IntPtr pPolicyCallbackData = IntPtr.Zero;
            public IntPtr pSIPClientData = IntPtr.Zero;
            public uint dwUIChoice = 2; // WTD_UI_NONE
            public uint fdwRevocationChecks = 0; // WTD_REVOKE_NONE
            public uint dwUnionChoice = 1; // WTD_CHOICE_FILE
            public IntPtr pFile = IntPtr.Zero; // Will be set to WinTrustFileInfo
            public uint dwStateAction = 0; // WTD_STATEACTION_IGNORE
            public IntPtr hWVTStateData = IntPtr.Zero;
            public string? pwszURLReference = null;
            public uint dwProvFlags = 0x00000040; // WTD_REVOCATION_CHECK_CHAIN
            public uint dwUIContext = 0;
            public IntPtr pSignatureSettings = IntPtr.Zero;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class WinTrustFileInfo
        {
            public uint cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>();
            /// <summary>
            /// Marshaled as a native wide-string pointer that StructureToPtr allocates and
            /// DestroyStructure frees.
            /// </summary>
            public string? pcwszFilePath;
            public IntPtr hFile = IntPtr.Zero;
            public IntPtr pgKnownSubject = IntPtr.Zero;

            public WinTrustFileInfo(string filePath)
            {
                pcwszFilePath = filePath;
            }
        }

        /// <summary>
        /// Owns an unmanaged copy of WinTrustFileInfo, whose address goes into WinTrustData.pFile;
        /// it must not be disposed until WinVerifyTrust returns.
        /// </summary>
        private class WinVerifyFile : IDisposable
        {
            public IntPtr Ptr { get; }
            public WinVerifyFile(string filePath)
            {
                var info = new WinTrustFileInfo(filePath);
                Ptr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
                // Passing false is correct because the block was just allocated, so there is no
                // old structure to destroy first.
                Marshal.StructureToPtr(info, Ptr, false);
            }

            public void Dispose()
            {
                if (Ptr != IntPtr.Zero)
                {
                    // Frees the path string that StructureToPtr copied, then the block.
                    Marshal.DestroyStructure<WinTrustFileInfo>(Ptr);
                    Marshal.FreeHGlobal(Ptr);
                }
            }
        }

        /// <summary>
        /// A failure to create the folder is logged and swallowed. Later file reads and writes each
        /// catch their own errors, so checks still run, just without saved state.
        /// </summary>
        public UpdateManager()
        {
            try
            {
                if (!Directory.Exists(UpdateDir))
                {
                    Directory.CreateDirectory(UpdateDir);
                }
            }
            catch (Exception ex)
            {
                DiagnosticsManager.LogException(ex, "Failed to create UpdateDir");
            }
        }

        /// <summary>
        /// Returns the manifest only when it calls for action, meaning a mandatory update or a
        /// newer LatestVersion. Null means the app is up to date, no check was due, or no manifest
        /// was available.
        /// </summary>
        public async Task<UpdateInfo?> CheckForUpdatesAsync(bool manual = false)
        {
            UpdateInfo? remoteInfo = null;
            try
            {
                // A manual check ignores both the daily interval and any backoff.
                if (!manual && !IsUpdateCheckDue()) return null;

                DiagnosticsManager.Log("Checking for updates...", "INFO");
                // When the AIIMAGEFIX_UPDATE_MANIFEST_URL environment variable is set, it replaces
                // the built-in manifest address.
                string json = await _httpClient.GetStringAsync(Environment.GetEnvironmentVariable("AIIMAGEFIX_UPDATE_MANIFEST_URL") ?? ManifestUrl);
                remoteInfo = JsonSerializer.Deserialize(json, UpdateInfoContext.Default.UpdateInfo);

                // A manifest body of literal null deserializes to null, which leaves the check
                // time, the backoff and the cache untouched.
                if (remoteInfo != null)
                {
                    SaveLastCheck();
                    ResetBackoff();
                    CacheManifest(json);
                }
            }
            catch (Exception ex)
            {
                DiagnosticsManager.LogException(ex, "Update check failed");
                IncreaseBackoff();
                // Any failure, including bad JSON, lengthens the backoff and reuses the last
                // cached manifest, so a start with no network can still report a known update.
                remoteInfo = GetCachedManifest();
            }

            if (remoteInfo == null) return null;

            // The version parsing below sits outside the try, so a malformed version string in the
            // manifest throws to the caller.
            Version currentVersion = GetCurrentVersion();
            Version minVersion = new Version(remoteInfo.MinSupportedVersion);

            if (minVersion > currentVersion)
            {
                DiagnosticsManager.Log($"Version {currentVersion} is below minimum supported version {remoteInfo.MinSupportedVersion}. Mandatory update required.", "WARNING");
                remoteInfo.IsMandatory = true; // Force mandatory if below min supported version
                return remoteInfo;
            }

            if (new Version(remoteInfo.LatestVersion) > currentVersion)
            {
                DiagnosticsManager.Log($"Update available: {remoteInfo.LatestVersion} (Current: {currentVersion})", "INFO");
                return remoteInfo;
            }

            DiagnosticsManager.Log("Application is up to date.", "INFO");
            return null;
        }

        /// <summary>
        /// Returns the verified file path, or null after logging any failure. progressCallback
        /// receives fractions from 0 to 1 and is never called when the server sends no length.
        /// </summary>
        public async Task<string?> DownloadUpdateAsync(UpdateInfo info, Action<double>? progressCallback = null)
        {
            try
            {
                // Only the last segment of the URL path names the file, so a query string never
                // reaches the file name on disk.
                string fileName = Path.GetFileName(new Uri(info.DownloadUrl).LocalPath);
                string tempPath = Path.Combine(UpdateDir, fileName);
                string partPath = tempPath + ".part";
                
                DiagnosticsManager.Log("Starting download: " + info.DownloadUrl, "INFO");

                long existingLength = 0;
                // Bytes left by an earlier interrupted download are kept, and the rest is
                // requested from their end with a Range header.
                if (File.Exists(partPath))
                {
                    existingLength = new FileInfo(partPath).Length;
                }

                var request = new HttpRequestMessage(HttpMethod.Get, info.DownloadUrl);
                if (existingLength > 0)
                {
                    request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(existingLength, null);
                }

                using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();

                // A 206 means the server honoured the range, and ContentLength then counts only
                // the remaining bytes. With 4 MB already on disk and 6 MB sent, totalBytes is 10
                // MB and progress starts at 0.4.
                bool isPartial = response.StatusCode == System.Net.HttpStatusCode.PartialContent;
                var totalBytes = response.Content.Headers.ContentLength + (isPartial ? existingLength : 0);

                using (var contentStream = await response.Content.ReadAsStreamAsync())
                using (var fileStream = new FileStream(partPath, isPartial && existingLength > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] buffer = new byte[81920];
                    // A full 200 answer rewrites the file from its start.
                    long totalRead = isPartial ? existingLength : 0;
                    int read;

                    while ((read = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await fileStream.WriteAsync(buffer, 0, read);
                        totalRead += read;

                        // ContentLength is null when the header is absent, which leaves totalBytes
                        // null as well.
                        if (totalBytes != null)
                        {
                            progressCallback?.Invoke((double)totalRead / totalBytes.Value);
                        }
                    }
                }

                // Rename to final path only if complete
                if (File.Exists(tempPath)) File.Delete(tempPath);
                // After the move no .part file remains, so a hash or signature failure below makes
                // the next attempt start from zero.
                File.Move(partPath, tempPath);

                DiagnosticsManager.Log("Download complete. Verifying...", "INFO");

                // The hash is checked first, then the signature. A failure deletes the file and
                // throws into the catch below, so the caller sees null.
                if (!VerifyHash(tempPath, info.Sha256))
                {
                    File.Delete(tempPath);
                    throw new Exception("SHA256 verification failed.");
                }

                if (!VerifySignature(tempPath))
                {
                    File.Delete(tempPath);
                    throw new Exception("Authenticode signature verification failed.");
                }

                DiagnosticsManager.Log("Verification successful.", "INFO");

                return tempPath;
            }
            catch (Exception ex)
            {
                DiagnosticsManager.LogException(ex, "Download failed");
                return null;
            }
        }

        /// <summary>
        /// The hex string is built in lowercase but compared ignoring case, so an uppercase hash in
        /// the manifest still matches; a null expected hash never matches.
        /// </summary>
        public bool VerifyHash(string filePath, string expectedHash)
        {
            using var sha256 = SHA256.Create();
            using var stream = File.OpenRead(filePath);
            var hash = sha256.ComputeHash(stream);
            var hashString = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            return string.Equals(hashString, expectedHash, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A check is due when no last-check file exists or it can't be read or parsed. Otherwise
        /// the wait runs from the last successful check for 24 hours plus the backoff minutes: a
        /// last success at 08:00 with a backoff of 60 is due at 09:00 the next day.
        /// </summary>
        private bool IsUpdateCheckDue()
        {
            if (!File.Exists(LastCheckPath)) return true;
            try
            {
                var lastCheckStr = File.ReadAllText(LastCheckPath);
                if (DateTime.TryParse(lastCheckStr, out var lastCheck))
                {
                    var interval = TimeSpan.FromHours(24);
                    
                    // Apply backoff
                    if (File.Exists(BackoffPath) && int.TryParse(File.ReadAllText(BackoffPath), out int backoffMinutes))
                    {
                        interval = interval.Add(TimeSpan.FromMinutes(backoffMinutes));
                    }

                    return DateTime.Now >= lastCheck.Add(interval);
                }
            }
            catch { }
            return true;
        }

        private void SaveLastCheck()
        {
            // Written only after a successful fetch, in the current culture's format, which
            // IsUpdateCheckDue parses back.
            try { File.WriteAllText(LastCheckPath, DateTime.Now.ToString()); } catch { }
        }

        /// <summary>
        /// A missing or unparseable file reads as 0 and starts the backoff at 15. From 960,
        /// doubling gives 1920, which is cut to 1440 and then stays there. Math.Max lifts a
        /// negative stored value back to 15.
        /// </summary>
        private void IncreaseBackoff()
        {
            try
            {
                int currentBackoff = 0;
                if (File.Exists(BackoffPath))
                {
                    int.TryParse(File.ReadAllText(BackoffPath), out currentBackoff);
                }

                // Backoff: 15m -> 30m -> 1h -> 2h -> ... max 24h
                int newBackoff = Math.Max(15, Math.Min(1440, currentBackoff == 0 ? 15 : currentBackoff * 2));
                File.WriteAllText(BackoffPath, newBackoff.ToString());
            }
            catch { }
        }

        /// <summary>
        /// Deleting the file returns the wait to a plain 24 hours.
        /// </summary>
        private void ResetBackoff()
        {
            try
            {
                if (File.Exists(BackoffPath)) File.Delete(BackoffPath);
            }
            catch { }
        }

        /// <summary>
        /// On Windows, a packaged app reports its package version. Reading Package.Current without
        /// package identity throws, which falls through to the entry assembly's version and then to
        /// 1.0.0.0.
        /// </summary>
        public static Version GetCurrentVersion()
        {
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    var package = Windows.ApplicationModel.Package.Current;
                    if (package != null)
                    {
                        var v = package.Id.Version;
                        return new Version(v.Major, v.Minor, v.Build, v.Revision);
                    }
                }
            }
            catch { }
            return System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0, 0);
        }

        private void CacheManifest(string json)
        {
            try { File.WriteAllText(CachedManifestPath, json); } catch { }
        }

        /// <summary>
        /// Read by CheckForUpdatesAsync only when the live fetch fails; a missing or unreadable
        /// cache yields null.
        /// </summary>
        private UpdateInfo? GetCachedManifest()
        {
            try
            {
                if (File.Exists(CachedManifestPath))
                {
                    var json = File.ReadAllText(CachedManifestPath);
                    return JsonSerializer.Deserialize(json, UpdateInfoContext.Default.UpdateInfo);
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Returns true only when WinVerifyTrust returns 0. The using keeps the unmanaged file info
        /// alive across the call and frees it afterwards.
        /// </summary>
        public bool VerifySignature(string filePath)
        {
            var guidAction = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");

            using var fileToVerify = new WinVerifyFile(filePath);

            // These two values repeat the field defaults, so the call shows no UI.
            WinTrustData data = new WinTrustData
            {
                pFile = fileToVerify.Ptr,
                dwUIChoice = 2, // WTD_UI_NONE
                dwProvFlags = 0x00000040 // WTD_REVOCATION_CHECK_CHAIN
            };

            uint result = WinVerifyTrust(IntPtr.Zero, guidAction, data);
            return result == 0;
        }
    }
}
