/*
 * Tests UpdateManager's check and download against an in-process HttpListener server, which serves
 * a settable manifest with a settable status code and a fixed 100,000-byte package. The
 * constructor runs before each test: it resets the status to 200, points the manifest URL variable
 * at the server and deletes the state files in the updates folder. Dispose clears both again,
 * because those files carry the last check time, the backoff and the cached manifest from one
 * check to the next. The Collection attribute puts these tests in the "Updates folder" collection,
 * and xUnit runs the tests of one collection one at a time.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using AIImageFix.Core;
using Xunit;

namespace AIImageFix.Tests;

/// <summary>
/// A local HTTP server for the update check: stable.json and a package file. UpdateManager is
/// pointed at it through AIIMAGEFIX_UPDATE_MANIFEST_URL.
/// </summary>
public sealed class UpdateServer : IDisposable
{
    /// <summary>
    /// Listens on a free loopback port; the Url ends in a slash, as HttpListener prefixes require.
    /// </summary>
    private readonly HttpListener _listener = new();
    public string Url { get; }
    public string Manifest { get; set; } = "";
    public int ManifestStatus { get; set; } = 200;
    /// <summary>
    /// Counts fetches of stable.json, so a test can tell whether a check reached the server.
    /// </summary>
    public int ManifestRequests { get; private set; }
    /// <summary>
    /// 100,000 ASCII 'p' bytes; a test hashes exactly these bytes to get the correct SHA-256.
    /// </summary>
    public byte[] Package { get; } = Encoding.ASCII.GetBytes(new string('p', 100_000));

    public UpdateServer()
    {
        Url = $"http://127.0.0.1:{MotoServer.FreePort()}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        // The accept loop runs on the thread pool and serves one request at a time; once the
        // listener is closed, GetContextAsync throws and the loop returns.
        Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                byte[] body = Array.Empty<byte>();
                if (ctx.Request.Url!.AbsolutePath == "/stable.json")
                {
                    ManifestRequests++;
                    // The status is set before the body is written, so with 500 the manifest text
                    // is still sent, but in an error response.
                    ctx.Response.StatusCode = ManifestStatus;
                    body = Encoding.UTF8.GetBytes(Manifest);
                }
                else if (ctx.Request.Url.AbsolutePath == "/AIImageFix_9.0.0.0.msix")
                {
                    body = Package;
                }
                else
                {
                    ctx.Response.StatusCode = 404;
                }
                // The length is set before writing, including the empty body of a 404.
                ctx.Response.ContentLength64 = body.Length;
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}

[Collection("Updates folder")]
public class UpdateManagerTests : IClassFixture<UpdateServer>, IDisposable
{
    /// <summary>
    /// Static, so it is resolved once, after TestEnvironment's module initializer has moved HOME.
    /// </summary>
    private static readonly string UpdateDir = PathHelper.GetUpdatesPath();
    private readonly UpdateServer _server;
    private readonly Version _current = UpdateManager.GetCurrentVersion();

    public UpdateManagerTests(UpdateServer server)
    {
        _server = server;
        _server.ManifestStatus = 200;
        Environment.SetEnvironmentVariable("AIIMAGEFIX_UPDATE_MANIFEST_URL", server.Url + "stable.json");
        // Removes state left by an earlier test, so each test's first check is due.
        CleanUp();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("AIIMAGEFIX_UPDATE_MANIFEST_URL", null);
        CleanUp();
    }

    private static void CleanUp()
    {
        // On a machine where nothing has written there yet, the folder itself is missing.
        if (!Directory.Exists(UpdateDir)) return;
        // File.Delete does nothing when the file is missing, so only the absence of the folder
        // needs the guard above.
        foreach (var name in new[] { "lastcheck.txt", "backoff.txt", "manifest.json", "AIImageFix_9.0.0.0.msix", "AIImageFix_9.0.0.0.msix.part" })
            File.Delete(Path.Combine(UpdateDir, name));
    }

    /// <summary>
    /// With $$, single braces stay literal JSON and {{...}} interpolates; DownloadUrl always names
    /// the package path this server serves.
    /// </summary>
    private string ManifestFor(Version latest, Version minSupported, string sha256 = "") =>
        $$"""{"LatestVersion":"{{latest}}","MinSupportedVersion":"{{minSupported}}","ReleaseNotes":"notes","DownloadUrl":"{{_server.Url}}AIImageFix_9.0.0.0.msix","Sha256":"{{sha256}}"}""";

    private Version Newer => new(_current.Major + 1, 0, 0, 0);

    [Fact]
    public async Task Check_NewerGivesInfo_EqualGivesNull_BelowMinimumIsMandatory()
    {
        var manager = new UpdateManager();
        _server.Manifest = ManifestFor(Newer, new Version(0, 0, 0, 1));
        var info = await manager.CheckForUpdatesAsync(manual: true);
        Assert.NotNull(info);
        Assert.Equal(Newer.ToString(), info!.LatestVersion);
        Assert.False(info.IsMandatory);

        _server.Manifest = ManifestFor(_current, new Version(0, 0, 0, 1));
        // When the latest version equals the current one, the check gives null.
        Assert.Null(await manager.CheckForUpdatesAsync(manual: true));

        // A minimum above the current version makes the update mandatory.
        _server.Manifest = ManifestFor(_current, Newer);
        info = await manager.CheckForUpdatesAsync(manual: true);
        Assert.NotNull(info);
        Assert.True(info!.IsMandatory);
    }

    [Fact]
    public async Task Check_FailureLengthensBackoffAndUsesCache_AndWaitsUntilDueUnlessManual()
    {
        var manager = new UpdateManager();
        _server.Manifest = ManifestFor(Newer, new Version(0, 0, 0, 1));
        // CleanUp removed lastcheck.txt, so this background check is due and fetches.
        Assert.NotNull(await manager.CheckForUpdatesAsync(manual: false)); // first check is due
        Assert.True(File.Exists(Path.Combine(UpdateDir, "lastcheck.txt")));

        // Checked a moment ago: the background check is not due and asks nothing.
        int requests = _server.ManifestRequests;
        Assert.Null(await manager.CheckForUpdatesAsync(manual: false));
        Assert.Equal(requests, _server.ManifestRequests);

        // A failed fetch lengthens the backoff and falls back to the cached manifest.
        _server.ManifestStatus = 500;
        // manual: true skips the due check, so the request reaches the server and gets 500.
        var cached = await manager.CheckForUpdatesAsync(manual: true);
        Assert.Equal(Newer.ToString(), cached?.LatestVersion);
        Assert.Equal("15", File.ReadAllText(Path.Combine(UpdateDir, "backoff.txt")));
        await manager.CheckForUpdatesAsync(manual: true);
        // The second failure doubles the backoff from 15 to 30.
        Assert.Equal("30", File.ReadAllText(Path.Combine(UpdateDir, "backoff.txt")));

        // A successful check clears it.
        _server.ManifestStatus = 200;
        await manager.CheckForUpdatesAsync(manual: true);
        Assert.False(File.Exists(Path.Combine(UpdateDir, "backoff.txt")));
    }

    [Fact]
    public async Task Download_WrongHashIsDeleted_RightHashMeetsTheSignatureCheck()
    {
        var manager = new UpdateManager();
        string target = Path.Combine(UpdateDir, "AIImageFix_9.0.0.0.msix");
        string log = Path.Combine(PathHelper.GetDiagnosticsPath(), "diagnostics.log");
        // Turns logging on so the test can read what the download wrote to diagnostics.log; the
        // finally block turns it off for other tests.
        DiagnosticsManager.Enabled = true;
        try
        {
            var progress = new List<double>();
            var wrong = new UpdateInfo { DownloadUrl = _server.Url + "AIImageFix_9.0.0.0.msix", Sha256 = new string('0', 64) };
            // A hash that differs from the package's fails verification: the result is null, the
            // file is removed, progress still ends at 1.0 and the failure is logged.
            Assert.Null(await manager.DownloadUpdateAsync(wrong, progress.Add));
            Assert.False(File.Exists(target));
            Assert.Equal(1.0, progress[^1], 3);
            Assert.Contains("SHA256 verification failed", File.ReadAllText(log));

            // The right hash passes; the Authenticode check that follows can't pass off Windows.
            int logLength = File.ReadAllText(log).Length;
            // Convert.ToHexString gives upper-case hex, so VerifyHash has to compare without
            // regard to case.
            var right = new UpdateInfo { DownloadUrl = wrong.DownloadUrl, Sha256 = Convert.ToHexString(SHA256.HashData(_server.Package)) };
            // The result is still null because the signature check fails off Windows; the log tail
            // shows that the hash passed and the wintrust step ran.
            Assert.Null(await manager.DownloadUpdateAsync(right));
            Assert.True(manager.VerifyHash(target, right.Sha256)); // upper-case hex matches too
            string tail = File.ReadAllText(log)[logLength..];
            Assert.Contains("Download complete. Verifying...", tail);
            Assert.DoesNotContain("SHA256 verification failed", tail);
            Assert.Contains("wintrust", tail);
            Assert.DoesNotContain("Verification successful", tail);
        }
        finally
        {
            DiagnosticsManager.Enabled = false;
        }
    }
}
