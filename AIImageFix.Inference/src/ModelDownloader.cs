/*
 * Ensures that the ONNX models and the Real-ESRGAN engine exist locally, and fetches one zip
 * archive from an S3-compatible bucket when anything is missing. The constructor records and
 * creates the model and engine directories. DownloadModelsAsync checks those directories,
 * downloads the archive to the temp folder through a stall-watching helper, and reports progress
 * with a time estimate. It then extracts the archive over the application data folder. Download
 * and extraction errors are logged and rethrown, while the temp archive and S3 clients are
 * released in every case.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Amazon.S3;
using Amazon.Runtime;
using Amazon.S3.Transfer;
using Amazon.S3.Model;
using AIImageFix.Core;

namespace AIImageFix.Inference;

public class ModelDownloader
{
    private readonly string _modelDir;
    private readonly string _engineDir;

    /// <summary>
    /// Every one of these must exist in the model directory, otherwise the whole archive is fetched
    /// again.
    /// </summary>
    private static readonly string[] ModelFiles = { "birefnet.onnx", "sam2.onnx", "lama.onnx", "deblur.onnx", "depth_anything_v2.onnx" };

    private const string R2Endpoint = "https://storage.example";
    private const string R2Bucket = "aiimagefix";
    /// <summary>
    /// Credentials come only from environment variables and are read on each access; an unset
    /// variable yields null.
    /// </summary>
    private static string? R2AccessKey => Environment.GetEnvironmentVariable("AIIMAGEFIX_MODEL_STORAGE_ACCESS_KEY");
    private static string? R2SecretKey => Environment.GetEnvironmentVariable("AIIMAGEFIX_MODEL_STORAGE_SECRET_KEY");
    private const string ModelsZipFileName = "ModelsAndEngines.zip";

    public ModelDownloader(string modelDir, string engineDir)
    {
        DiagnosticsManager.Log($"ModelDownloader init. ModelDir: {modelDir}, EngineDir: {engineDir}", "INFO");
        _modelDir = modelDir;
        _engineDir = engineDir;
        
        // Directory creation errors are logged rather than thrown, so construction succeeds even
        // when the folders cannot be made.
        try
        {
            if (!Directory.Exists(_modelDir)) 
            {
                Directory.CreateDirectory(_modelDir);
            }
            if (!Directory.Exists(_engineDir)) 
            {
                Directory.CreateDirectory(_engineDir);
            }
        }
        catch (Exception ex)
        {
            DiagnosticsManager.LogException(ex, "Failed to create directories in ModelDownloader");
        }
    }

    public async Task DownloadModelsAsync(Action<double, TimeSpan> progressCallback)
    {
        DiagnosticsManager.Log("DownloadModelsAsync started.", "INFO");
        bool needsModels = false;
        foreach (var f in ModelFiles)
        {
            if (!File.Exists(Path.Combine(_modelDir, f))) needsModels = true;
        }

        bool realEsrganPresent = false;
        string realEsrganPath = Path.Combine(_engineDir, "realesrgan");
        if (Directory.Exists(realEsrganPath))
        {
            // The engine counts as present if the executable sits directly in the realesrgan
            // folder, or if a subfolder with that name prefix exists; the subfolder's contents are
            // not checked.
            if (File.Exists(Path.Combine(realEsrganPath, "realesrgan-ncnn-vulkan.exe")) ||
                Directory.GetDirectories(realEsrganPath, "realesrgan-ncnn-vulkan*").Length > 0)
                realEsrganPresent = true;
        }

        // Any missing piece triggers a download of the full archive, not just the missing files.
        if (!needsModels && realEsrganPresent)
        {
            DiagnosticsManager.Log("All models and engines found. Skipping download.", "INFO");
            return; // All ready
        }

        AmazonS3Client? client = null;
        TransferUtility? transferUtility = null;
        // Uses a fixed file name in the system temp folder; the finally block deletes it whether
        // or not the download succeeds.
        string zipPath = Path.Combine(Path.GetTempPath(), ModelsZipFileName);
        try
        {
            // An environment variable can override the service URL, falling back to the built-in
            // endpoint.
            var config = new AmazonS3Config { ServiceURL = Environment.GetEnvironmentVariable("AIIMAGEFIX_MODEL_STORAGE_URL") ?? R2Endpoint };
            client = new AmazonS3Client(R2AccessKey, R2SecretKey, config);
            transferUtility = new TransferUtility(client);

            DiagnosticsManager.Log($"Downloading {ModelsZipFileName} to {zipPath}", "INFO");
            
            var stopwatch = Stopwatch.StartNew();
            await DownloadS3FileAsync(transferUtility, ModelsZipFileName, zipPath, (transferred, total) =>
            {
                // Progress is reported only once the total size is known and some bytes have
                // arrived, which keeps the division below from using a zero ratio.
                if (total > 0)
                {
                    double ratio = (double)transferred / total;
                    if (ratio > 0)
                    {
                        var elapsed = stopwatch.Elapsed;
                        // Estimates the total duration by dividing elapsed time by the fraction
                        // done; for example, 20 s elapsed at ratio 0.25 gives 80 s total and 60 s
                        // remaining.
                        var totalEstimated = TimeSpan.FromTicks((long)(elapsed.Ticks / ratio));
                        var remaining = totalEstimated - elapsed;
                        progressCallback(ratio, remaining);
                    }
                }
            });
            stopwatch.Stop();

            DiagnosticsManager.Log($"Download completed in {stopwatch.Elapsed}. Extracting...", "INFO");
            
            string appRoot = PathHelper.GetAppDataPath();
            // Extracts to the app data root with overwriting enabled, so the archive's own folder
            // layout decides where models and engines land, and existing copies are replaced.
            System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, appRoot, overwriteFiles: true);

            DiagnosticsManager.Log("Extraction completed.", "INFO");
        }
        catch (Exception ex)
        {
            DiagnosticsManager.LogException(ex, "DownloadModelsAsync failure");
            // Rethrown after logging so the caller sees the failure.
            throw;
        }
        finally
        {
            if (File.Exists(zipPath))
            {
                try { File.Delete(zipPath); } catch { }
            }
            // Disposed after the temp file cleanup; these are null if setup failed before they
            // were created.
            transferUtility?.Dispose();
            client?.Dispose();
        }
    }

    private async Task DownloadS3FileAsync(TransferUtility transferUtility, string key, string destinationPath, Action<long, long> progress)
    {
        using var cts = new CancellationTokenSource();
        
        var request = new TransferUtilityDownloadRequest
        {
            BucketName = R2Bucket,
            Key = key,
            FilePath = destinationPath
        };

        // Shared between the progress handler and the polling loop below; the stall clock resets
        // only when the transferred byte count grows, not on every event.
        long lastTransferred = 0;
        DateTime lastProgressTime = DateTime.Now;
        request.WriteObjectProgressEvent += (s, e) => 
        {
            if (e.TransferredBytes > lastTransferred)
            {
                lastTransferred = e.TransferredBytes;
                lastProgressTime = DateTime.Now;
            }
            progress(e.TransferredBytes, e.TotalBytes);
        };

        var downloadTask = transferUtility.DownloadAsync(request, cts.Token);
        
        // Polls once a second rather than awaiting directly, so it can detect a stall: more than
        // 60 s without new bytes cancels the transfer.
        while (!downloadTask.IsCompleted)
        {
            if ((DateTime.Now - lastProgressTime).TotalSeconds > 60)
            {
                cts.Cancel();
                // Awaits the cancelled task and discards its exception, so the transfer has ended
                // before the TimeoutException is thrown.
                try { await downloadTask; } catch { }
                throw new TimeoutException("Download stalled for more than 60 seconds.");
            }
            await Task.Delay(1000);
        }
        
        // The task has completed by this point; awaiting it surfaces any exception the download
        // raised.
        await downloadTask;
    }
}
