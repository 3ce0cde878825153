/*
 * Checks three parts of the program. DiagnosticsManager.Enabled creates or removes a marker file
 * and decides whether Log writes anything. CleanupUtility.Run deletes temp and update items by
 * their name prefix and age. The updater console program is started as a child process so that its
 * exit code and printed text can be checked. Tests that touch the shared updates folder sit in one
 * collection, so they never run alongside each other.
 */
using System.Diagnostics;
using AIImageFix.Core;
using Xunit;

namespace AIImageFix.Tests;

/// <summary>
/// Tests that touch the shared update folder run one at a time, in this collection.
/// </summary>
[CollectionDefinition("Updates folder", DisableParallelization = true)]
public class UpdatesFolderCollection { }

/// <summary>
/// Works in the real diagnostics folder and sets the process-wide DiagnosticsManager.Enabled
/// switch, so it leaves logging switched off when it ends.
/// </summary>
public class DiagnosticsTests
{
    [Fact]
    public void Diagnostics_SwitchesMarkerAndLogging()
    {
        string dir = PathHelper.GetDiagnosticsPath();
        string marker = Path.Combine(dir, "diagnostics.enabled");
        string log = Path.Combine(dir, "diagnostics.log");

        // Turning logging on must create the marker at once, and Log with no level given must
        // write the line tagged [INFO].
        DiagnosticsManager.Enabled = true;
        Assert.True(File.Exists(marker));
        DiagnosticsManager.Log("first line");
        Assert.Contains("[INFO] first line", File.ReadAllText(log));

        DiagnosticsManager.Enabled = false;
        Assert.False(File.Exists(marker));
        // With logging off, the line must not reach the log. The log is read again, so the file
        // written in the first step has to remain.
        DiagnosticsManager.Log("second line");
        Assert.DoesNotContain("second line", File.ReadAllText(log));
    }
}

[Collection("Updates folder")]
public class CleanupTests
{
    [Fact]
    public void Cleanup_RemovesOnlyStaleItems()
    {
        // The GUID tag keeps these names apart from real leftovers and from other test runs. Each
        // old/new pair differs only in the age set below.
        string tag = Guid.NewGuid().ToString("N");
        string temp = Path.GetTempPath();
        string updates = PathHelper.GetUpdatesPath();
        Directory.CreateDirectory(updates);

        string oldDir = Path.Combine(temp, "AIImageFixUpdater_old" + tag);
        string newDir = Path.Combine(temp, "AIImageFixUpdater_new" + tag);
        string oldTemp = Path.Combine(temp, "AIImageFix_upscale_old" + tag);
        string newTemp = Path.Combine(temp, "AIImageFix_upscale_new" + tag);
        string oldPart = Path.Combine(updates, "old" + tag + ".msix.part");
        string newPart = Path.Combine(updates, "new" + tag + ".msix.part");
        string finished = Path.Combine(updates, "done" + tag + ".msix");
        try
        {
            Directory.CreateDirectory(oldDir);
            Directory.CreateDirectory(newDir);
            // The ages straddle the cut-offs. Upscale temp items two days old must go and fresh
            // ones stay. A .msix.part download goes at eight days but stays at six. A finished
            // .msix stays even at thirty days.
            Directory.SetCreationTime(oldDir, DateTime.Now.AddDays(-2));
            foreach (var f in new[] { oldTemp, newTemp, oldPart, newPart, finished }) File.WriteAllText(f, "x");
            File.SetCreationTime(oldTemp, DateTime.Now.AddDays(-2));
            File.SetLastWriteTime(oldPart, DateTime.Now.AddDays(-8));
            File.SetLastWriteTime(newPart, DateTime.Now.AddDays(-6));
            File.SetLastWriteTime(finished, DateTime.Now.AddDays(-30));

            CleanupUtility.Run();

            Assert.False(Directory.Exists(oldDir));
            Assert.True(Directory.Exists(newDir));
            Assert.False(File.Exists(oldTemp));
            Assert.True(File.Exists(newTemp));
            Assert.False(File.Exists(oldPart));
            Assert.True(File.Exists(newPart));
            Assert.True(File.Exists(finished));
        }
        finally
        {
            // Non-recursive delete is enough, since both folders stay empty. File.Delete on a path
            // that the cleanup already removed does not throw.
            if (Directory.Exists(oldDir)) Directory.Delete(oldDir);
            if (Directory.Exists(newDir)) Directory.Delete(newDir);
            foreach (var f in new[] { oldTemp, newTemp, oldPart, newPart, finished }) File.Delete(f);
        }
    }
}

public class UpdaterProgramTests
{
    private static (int ExitCode, string Output) RunUpdater(params string[] args)
    {
        // Runs the updater DLL from the test output folder through the dotnet host. Standard
        // output is read to the end before waiting, so a full pipe cannot stall the child.
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true, UseShellExecute = false };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "AIImageFix.Updater.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        string output = p.StandardOutput.ReadToEnd();
        // A hung updater fails the test after 60 seconds instead of blocking the whole run.
        Assert.True(p.WaitForExit(60000));
        return (p.ExitCode, output);
    }

    [Fact]
    public void Updater_WithoutArgumentsPrintsUsage()
    {
        var (code, output) = RunUpdater();
        Assert.Equal(1, code);
        Assert.Contains("Usage: AIImageFix.Updater <msix-path> <expected-sha256>", output);
    }

    [Fact]
    public void Updater_RefusesWithoutSupportedGpu()
    {
        // The package path and hash are placeholders that are never reached. The test passes only
        // on a machine where the updater finds no supported GPU, and it shows the GPU check
        // happens before "Installing update" is printed.
        var (code, output) = RunUpdater("missing.msix", "00");
        Assert.NotEqual(0, code);
        Assert.Contains("requires an NVIDIA GPU", output);
        Assert.DoesNotContain("Installing update", output);
    }
}
