/*
 * Runs ModelDownloader end to end against a local moto S3 server, which the MotoServer fixture
 * starts once for the test class and fills with a zip of model and engine files of known sizes.
 * The test points the downloader at that server through environment variables. It checks the
 * extracted files, the credential in the recorded request and the final progress value. It then
 * points the downloader at a closed port, to show that a complete folder needs no request and that
 * an incomplete one passes the failure to the caller. Environment variables are process-wide, so
 * the finally block clears them and deletes the app-data folder whatever the outcome.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using AIImageFix.Core;
using AIImageFix.Inference;
using Amazon.S3;
using Amazon.S3.Model;
using Xunit;

namespace AIImageFix.Tests;

/// <summary>
/// moto's S3 server on this machine, holding bucket aiimagefix with a ModelsAndEngines.zip made
/// here; ModelDownloader is pointed at it through AIIMAGEFIX_MODEL_STORAGE_URL. It records the
/// requests it takes in Recording.
/// </summary>
public sealed class MotoServer : IDisposable
{
    /// <summary>
    /// The python3 moto process; Dispose kills it together with any child processes.
    /// </summary>
    private readonly Process _process;
    public string Url { get; }
    /// <summary>
    /// Lies under the temporary test home, so it is removed with it; the test reads this raw
    /// request log to find the signing credential.
    /// </summary>
    public string Recording { get; } = Path.Combine(TestEnvironment.Home, "moto_recording");

    public MotoServer()
    {
        // The SDK's standard retry mode (read once, before the first client) gives up on a refused
        // connection within seconds rather than after the legacy back-off of half a minute.
        Environment.SetEnvironmentVariable("AWS_RETRY_MODE", "standard");
        // The port is picked here and passed to moto with -p, so Url is known before the server
        // answers.
        int port = FreePort();
        Url = $"http://127.0.0.1:{port}";
        _process = Process.Start(new ProcessStartInfo("python3", $"-m moto.server -H 127.0.0.1 -p {port}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            Environment = { ["MOTO_ENABLE_RECORDING"] = "true", ["MOTO_RECORDER_FILEPATH"] = Recording }
        })!;
        // Both pipes are redirected, so they are drained asynchronously with empty handlers; a
        // full, unread pipe buffer would otherwise block moto when it writes.
        _process.OutputDataReceived += (s, e) => { };
        _process.ErrorDataReceived += (s, e) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        // Tries a TCP connect every 200 ms until moto accepts. Once the 60-second deadline has
        // passed, the exception filter is false, so the SocketException escapes the constructor
        // and the fixture fails.
        var deadline = DateTime.Now.AddSeconds(60);
        while (true)
        {
            try { using var probe = new TcpClient("127.0.0.1", port); break; }
            catch (SocketException) when (DateTime.Now < deadline) { Thread.Sleep(200); }
        }

        // moto accepts any keys, and ServiceURL sends every SDK request to the local server.
        using var client = new AmazonS3Client("test", "test", new AmazonS3Config { ServiceURL = Url });
        client.PutBucketAsync("aiimagefix").GetAwaiter().GetResult();
        using var zip = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed, and disposing the
        // archive at the end of this block writes the zip's central directory, so the upload has
        // to come after it.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        {
            // Each model is 2048 bytes and the engine 4096; the test later checks that
            // depth_anything_v2.onnx has exactly 2048 bytes after extraction.
            foreach (var name in new[] { "birefnet.onnx", "sam2.onnx", "lama.onnx", "deblur.onnx", "depth_anything_v2.onnx" })
                Write(archive, "Models/" + name, new byte[2048]);
            Write(archive, "engines/realesrgan/realesrgan-ncnn-vulkan.exe", new byte[4096]);
        }
        // Rewinds the stream so PutObject sends the zip from its first byte.
        zip.Position = 0;
        client.PutObjectAsync(new PutObjectRequest { BucketName = "aiimagefix", Key = "ModelsAndEngines.zip", InputStream = zip }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Seeds Random with the entry name's length, so the content is the same on every run, and
    /// names of equal length get identical bytes.
    /// </summary>
    private static void Write(ZipArchive archive, string name, byte[] data)
    {
        using var entry = archive.CreateEntry(name).Open();
        new Random(name.Length).NextBytes(data);
        entry.Write(data);
    }

    /// <summary>
    /// Binds port 0 so the OS assigns a free loopback port, reads the number back and releases it;
    /// the test also uses this to get an address where nothing listens.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree. An exception from an already-exited process is
        // ignored, so the handle is still disposed.
        try { _process.Kill(true); } catch { }
        _process.Dispose();
    }
}

/// <summary>
/// IClassFixture shares one MotoServer across the class's tests, created before the first test and
/// disposed after the last.
/// </summary>
public class ModelDownloaderTests : IClassFixture<MotoServer>
{
    private readonly MotoServer _server;

    public ModelDownloaderTests(MotoServer server) => _server = server;

    [Fact]
    public async Task DownloadModels_ExtractsIntoAppData_ThenSkips_AndThrowsWhenServerIsDown()
    {
        // As MainViewModel starts it.
        string appData = PathHelper.GetAppDataPath();
        // PathHelper must resolve inside the temporary HOME set by TestEnvironment's module
        // initializer, since the finally block deletes this folder recursively.
        Assert.StartsWith(TestEnvironment.Home, appData);
        string modelDir = Path.Combine(appData, "Models");
        string engineDir = Path.Combine(appData, "engines");
        var downloader = new ModelDownloader(modelDir, engineDir);
        var progress = new List<double>();
        try
        {
            // The downloader reads its endpoint and keys from these variables, so they must be set
            // before the call.
            Environment.SetEnvironmentVariable("AIIMAGEFIX_MODEL_STORAGE_URL", _server.Url);
            Environment.SetEnvironmentVariable("AIIMAGEFIX_MODEL_STORAGE_ACCESS_KEY", "modelreader");
            Environment.SetEnvironmentVariable("AIIMAGEFIX_MODEL_STORAGE_SECRET_KEY", "modelsecret");
            // Collects each progress ratio; the second argument is not used.
            await downloader.DownloadModelsAsync((ratio, remaining) => progress.Add(ratio));
            // Signed with the machine's storage credentials, not with keys built into the program.
            Assert.Contains("Credential=modelreader/", File.ReadAllText(_server.Recording));
            Assert.True(File.Exists(Path.Combine(modelDir, "birefnet.onnx")));
            Assert.Equal(2048, new FileInfo(Path.Combine(modelDir, "depth_anything_v2.onnx")).Length);
            Assert.True(File.Exists(Path.Combine(engineDir, "realesrgan", "realesrgan-ncnn-vulkan.exe")));
            Assert.NotEmpty(progress);
            // The last reported ratio must equal 1.0 to three decimal places.
            Assert.Equal(1.0, progress[^1], 3);

            // Everything present: nothing is fetched, so an unreachable server does not matter.
            string down = $"http://127.0.0.1:{MotoServer.FreePort()}";
            // Nothing listens on a port FreePort has just released, so any request to this URL is
            // refused.
            Environment.SetEnvironmentVariable("AIIMAGEFIX_MODEL_STORAGE_URL", down);
            // The callback throws if it is ever invoked, so this call completing shows no progress
            // was reported.
            await downloader.DownloadModelsAsync((ratio, remaining) => throw new Exception("nothing should be fetched"));

            // A model missing and the server down: the error reaches the caller, which offers a retry.
            File.Delete(Path.Combine(modelDir, "lama.onnx"));
            // ThrowsAnyAsync accepts the base Exception type or any type derived from it.
            await Assert.ThrowsAnyAsync<Exception>(() => downloader.DownloadModelsAsync((ratio, remaining) => { }));
            // A failed fetch leaves no lama.onnx behind.
            Assert.False(File.Exists(Path.Combine(modelDir, "lama.onnx")));
        }
        finally
        {
            // Clears the variables so later tests in the same process don't reach the closed port
            // or reuse these keys.
            Environment.SetEnvironmentVariable("AIIMAGEFIX_MODEL_STORAGE_URL", null);
            Environment.SetEnvironmentVariable("AIIMAGEFIX_MODEL_STORAGE_ACCESS_KEY", null);
            Environment.SetEnvironmentVariable("AIIMAGEFIX_MODEL_STORAGE_SECRET_KEY", null);
            Directory.Delete(appData, true);
        }
    }
}
