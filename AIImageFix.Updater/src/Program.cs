/*
 * Installs an MSIX update package given on the command line and then relaunches the app. Main
 * first checks its arguments, and if it runs from a WindowsApps folder it copies its own folder to
 * a temp directory and starts that copy elevated, passing the same arguments. The process that
 * does the work takes a named mutex so only one updater installs at a time. It then checks for an
 * NVIDIA GPU, verifies the package's hash and signature, installs it through PackageManager and
 * restarts the app. Each outcome maps to a distinct exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Management.Deployment;
using AIImageFix.Core;
using AIImageFix.Inference;

namespace AIImageFix.Updater
{
    class Program
    {
        /// <summary>
        /// Named system mutex shared by every updater process on the machine, so a second instance
        /// can see the first one holds it.
        /// </summary>
        private static readonly Mutex Mutex = new Mutex(false, "AIImageFix.Updater.Lock");

        /// <summary>
        /// Exit codes: 0 success or handed off to the elevated copy, 1 usage, 2 already running, 3
        /// file missing, 4 verification failed, 5 install error, 6 unexpected exception, 7 no
        /// NVIDIA GPU.
        /// </summary>
        static async Task<int> Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: AIImageFix.Updater <msix-path> <expected-sha256>");
                return 1;
            }

            // Made absolute because it is forwarded to the cloned process and later turned into a
            // Uri, which needs a rooted path.
            string msixPath = Path.GetFullPath(args[0]);
            string sha = args[1];

            // Self-Cloning: If we are running from the WindowsApps directory, 
            // we must copy ourselves to a temp directory before we can update the package.
            string currentExe = Process.GetCurrentProcess().MainModule?.FileName ?? "";
            string tempDir = Path.GetTempPath();
            // The StartsWith test stops the temp clone from cloning itself again. A copy launched
            // from the temp folder has no WindowsApps in its path and skips this block.
            if (currentExe.Contains("WindowsApps", StringComparison.OrdinalIgnoreCase) && !currentExe.StartsWith(tempDir, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // The "N" format gives 32 hex digits with no dashes, so each run gets its own
                    // fresh folder.
                    string cloneDir = Path.Combine(tempDir, "AIImageFixUpdater_" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(cloneDir);

                    // Copies only the files directly in the exe's folder, not its subfolders,
                    // overwriting any file with the same name.
                    foreach (var file in Directory.GetFiles(Path.GetDirectoryName(currentExe) ?? AppDomain.CurrentDomain.BaseDirectory))
                    {
                        string targetPath = Path.Combine(cloneDir, Path.GetFileName(file));
                        File.Copy(file, targetPath, true);
                    }

                    // The package path is quoted so that spaces survive argument splitting. The
                    // hash is passed unquoted.
                    ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(cloneDir, "AIImageFix.Updater.exe"), $"\"{msixPath}\" {sha}");
                    psi.UseShellExecute = true; // Must use ShellExecute for UAC prompt
                    psi.Verb = "runas"; // Always run as admin

                    Console.WriteLine("Launching elevated updater from temporary location...");
                    Process.Start(psi);
                    // The parent does not wait for the child, so this 0 only means the elevated
                    // copy was started.
                    return 0; // Exit the parent, let the elevated child do the work
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Self-cloning failed: {ex.Message}");
                    Console.WriteLine("Attempting to continue from current location...");
                    // After a failed clone, the pause leaves the message readable before the
                    // update goes on from the original location.
                    System.Threading.Thread.Sleep(2000);
                }
            }

            // A zero timeout returns at once instead of blocking. This is only reached after the
            // cloning step, so a parent that hands off never takes the lock.
            if (!Mutex.WaitOne(TimeSpan.Zero, true))
            {
                Console.WriteLine("Another instance of updater is already running.");
                return 2;
            }

            try
            {
                Console.WriteLine("AI Image Fix Updater");
                Console.WriteLine("--------------------");

                // Safety Check: NVIDIA GPU Requirement
                var (gpuName, isNvidia) = HardwareHelper.GetGpuInfo();
                if (!isNvidia)
                {
                    Console.WriteLine($"Error: This application requires an NVIDIA GPU. Found: {gpuName}");
                    DiagnosticsManager.Log($"Updater blocked: NVIDIA GPU not found. Best found: {gpuName}", "ERROR");
                    Console.WriteLine("\nPress any key to exit...");
                    Console.ReadKey();
                    return 7;
                }

                Console.WriteLine($"Package: {msixPath}");
                
                DiagnosticsManager.Log("Updater started.", "INFO");

                if (!File.Exists(msixPath))
                {
                    Console.WriteLine("Error: MSIX file not found.");
                    DiagnosticsManager.Log($"MSIX file not found: {msixPath}", "ERROR");
                    return 3;
                }

                // 1. Verify Hash and Signature
                Console.WriteLine("Verifying package integrity...");
                if (!VerifyPackage(msixPath, sha))
                {
                    Console.WriteLine("Error: Package verification failed.");
                    DiagnosticsManager.Log("Package verification failed in updater.", "ERROR");
                    return 4; 
                }

                // 2. Install Package
                Console.WriteLine("Installing update... This may take a moment.");
                DiagnosticsManager.Log("Installing MSIX package...", "INFO");
                PackageManager pm = new PackageManager();
                // ForceApplicationShutdown lets the deployment close running processes of the
                // package being replaced.
                var deploymentOperation = pm.AddPackageAsync(new Uri(msixPath), null, DeploymentOptions.ForceApplicationShutdown);

                // Await completion using TaskCompletionSource
                var tcs = new TaskCompletionSource<DeploymentResult>();
                // The callback turns the WinRT operation into a Task. The TrySet calls mean only
                // the first outcome is kept.
                deploymentOperation.Completed = (op, status) =>
                {
                    if (status == AsyncStatus.Completed) tcs.TrySetResult(op.GetResults());
                    else if (status == AsyncStatus.Error) tcs.TrySetException(op.ErrorCode);
                    else if (status == AsyncStatus.Canceled) tcs.TrySetCanceled();
                };

                deploymentOperation.Progress = (op, progress) =>
                {
                    Console.Write($"\rProgress: {progress.percentage}%    ");
                };

                // A canceled deployment throws here and ends in the catch block, returning 6.
                var result = await tcs.Task;
                Console.WriteLine("\nInstallation finished.");

                // A non-null ExtendedErrorCode means the deployment finished but failed, even
                // though the operation itself reported completion.
                if (result.ExtendedErrorCode != null)
                {
                    Console.WriteLine($"Error: {result.ErrorText}");
                    DiagnosticsManager.Log($"Installation failed: {result.ErrorText}", "ERROR");
                    Console.WriteLine("\nPress any key to exit...");
                    Console.ReadKey();
                    return 5;
                }

                Console.WriteLine("Installation successful. Restarting application...");
                DiagnosticsManager.Log("Installation successful. Restarting application...", "INFO");
                // Reached only after a successful install, so a failed update never relaunches the
                // app.
                RestartApplication();

                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"\nCritical Error: {ex.Message}");
                DiagnosticsManager.LogException(ex, "Updater encountered an error");
                Console.WriteLine("\nPress any key to exit...");
                Console.ReadKey();
                return 6;
            }
            finally
            {
                // Errors from releasing the mutex are swallowed so that the exit code chosen above
                // stands.
                try { Mutex.ReleaseMutex(); } catch { }
            }
        }

        /// <summary>
        /// Both checks must pass, with the hash checked before the signature. Any exception counts
        /// as failure, so Main returns 4 rather than 6.
        /// </summary>
        private static bool VerifyPackage(string path, string sha)
        {
            try
            {
                var updateManager = new UpdateManager();
                
                // Manual Hash Verification since we are passing it as a CLI arg
                if (!updateManager.VerifyHash(path, sha))
                {
                    return false;
                }

                // Signature Verification
                if (!updateManager.VerifySignature(path))
                {
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Any failure to launch is only logged, and Main still returns 0 because the install
        /// itself succeeded.
        /// </summary>
        private static void RestartApplication()
        {
            try
            {
                // Use the protocol handler to restart seamlessly in MSIX
                Process.Start(new ProcessStartInfo("aiimagefix:") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                DiagnosticsManager.LogException(ex, "Failed to restart application");
            }
        }
    }
}
