/*
 * Starts the application in order: it logs startup, runs cleanup, and stops on an unsupported GPU.
 * It then installs global exception logging and starts a background update check, which can open
 * the about window to carry out the update.
 */
using System;
using System.Windows;
using System.Threading.Tasks;
using AIImageFix.Core;
using AIImageFix.Inference;

namespace AIImageFix;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DiagnosticsManager.Log("Application starting.", "INFO");
        
        CleanupUtility.Run();

        // Hardware Check
        var (bestGpu, isSupported) = HardwareHelper.GetGpuInfo();
        // Returning after Shutdown keeps an unsupported machine from getting the exception
        // handlers or the update check.
        if (!isSupported)
        {
            DiagnosticsManager.Log($"NVIDIA GPU not found. Best found: {bestGpu}", "ERROR");
            MessageBox.Show($"This application requires an NVIDIA GPU for AI acceleration. \n\nFound: {bestGpu}", 
                "Unsupported Hardware", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
            return;
        }

        DispatcherUnhandledException += (s, args) => {
            DiagnosticsManager.LogException(args.Exception, "DispatcherUnhandledException");
            // The exception is only logged; leaving Handled false keeps the default crash
            // behavior.
            args.Handled = false;
        };
        AppDomain.CurrentDomain.UnhandledException += (s, args) => {
            if (args.ExceptionObject is Exception ex) DiagnosticsManager.LogException(ex, "AppDomain UnhandledException");
        };
        TaskScheduler.UnobservedTaskException += (s, args) => {
            DiagnosticsManager.LogException(args.Exception, "UnobservedTaskException");
            // Marking it observed stops the logged exception from being escalated further.
            args.SetObserved();
        };

        // Not awaited, so startup finishes while the check runs; the method's own catch logs any
        // failure.
        CheckForUpdatesInBackground();
    }

    private async Task CheckForUpdatesInBackground()
    {
        try
        {
            await Task.Run(async () => {
                var updateManager = new UpdateManager();
                var info = await updateManager.CheckForUpdatesAsync(manual: false);
                if (info != null)
                {
                    // Message boxes must be shown on the UI thread, so this is marshalled back
                    // from the pool thread.
                    await Dispatcher.InvokeAsync(() => {
                        // A mandatory update opens the about window even after No. autoCheck makes
                        // that window repeat the check and drive the download.
                        if (MessageBox.Show($"A new version ({info.LatestVersion}) is available. Would you like to view details and update?", "Update Available", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes || info.IsMandatory)
                        {
                            var updateWindow = new AboutWindow(autoCheck: true) { Owner = Current.MainWindow };
                            updateWindow.ShowDialog();
                        }
                    });
                }
            });
        }
        catch (Exception ex)
        {
            DiagnosticsManager.LogException(ex, "Background update check failed");
        }
    }
}
