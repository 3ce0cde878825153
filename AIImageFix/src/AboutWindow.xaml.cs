/*
 * Shows the about dialog and runs the manual update flow. The flow checks through UpdateManager,
 * asks the user to confirm, downloads with progress shown in the status text, and hands off to a
 * separate updater executable run elevated before the application shuts down. A hidden diagnostics
 * panel, tied to the static DiagnosticsManager.Enabled flag, appears when that flag is already on
 * or after six clicks on the title. Building the window with autoCheck set starts the same flow as
 * the check button once the window has loaded.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using AIImageFix.Core;

namespace AIImageFix;

public partial class AboutWindow : Window
{
    /// <summary>
    /// Counts title clicks for the life of this window and is never reset, so the panel stays
    /// revealed from the sixth click on.
    /// </summary>
    private int _tapCount = 0;

    public AboutWindow(bool autoCheck = false)
    {
        InitializeComponent();
        VersionText.Text = $"Version {UpdateManager.GetCurrentVersion()}";
        // The checkbox and the panel mirror the global flag when the window opens, so a user who
        // enabled diagnostics earlier sees the panel without the click sequence.
        DiagnosticsCheckBox.IsChecked = DiagnosticsManager.Enabled;
        if (DiagnosticsManager.Enabled)
        {
            DiagnosticsPanel.Visibility = Visibility.Visible;
        }

        if (autoCheck)
        {
            // Deferred to Loaded so the check and its message boxes start once the window is
            // shown. Reusing the button handler gives both paths the same disabled-button and
            // status handling.
            Loaded += (s, e) => CheckUpdates_Click(this, new RoutedEventArgs());
        }
    }

    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // UseShellExecute lets a URL open in the default browser rather than be run as an
        // executable path. Marking the event handled stops further navigation inside the window.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }

    private void ViewLicenses_Click(object sender, RoutedEventArgs e)
    {
        var licenseWindow = new LicenseWindow { Owner = this };
        licenseWindow.ShowDialog();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void TitleText_MouseDown(object sender, MouseButtonEventArgs e)
    {
        _tapCount++;
        if (_tapCount >= 6)
        {
            DiagnosticsPanel.Visibility = Visibility.Visible;
        }
    }

    private void DiagnosticsCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // IsChecked is a nullable bool, so only an explicit true enables diagnostics; false and
        // the indeterminate null both disable it.
        DiagnosticsManager.Enabled = DiagnosticsCheckBox.IsChecked == true;
    }

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled until the finally block, so repeated clicks cannot start
        // overlapping checks or downloads.
        CheckUpdatesButton.IsEnabled = false;
        UpdateStatusText.Visibility = Visibility.Visible;
        UpdateStatusText.Text = "Checking for updates...";

        try
        {
            var updateManager = new UpdateManager();
            // A null result means no newer version. Any exception lands in the catch, which shows
            // the failure and logs it.
            var info = await updateManager.CheckForUpdatesAsync(manual: true);

            if (info != null)
            {
                UpdateStatusText.Text = $"Version {info.LatestVersion} available!";
                
                string msg;
                MessageBoxButton buttons;

                // A mandatory update offers only OK, so the user cannot decline it in this box.
                if (info.IsMandatory)
                {
                    msg = $"This version ({UpdateManager.GetCurrentVersion()}) is no longer supported. A mandatory update to version {info.LatestVersion} is required to continue.\n\nRelease Notes: {info.ReleaseNotes}";
                    buttons = MessageBoxButton.OK;
                }
                else
                {
                    msg = $"A new version ({info.LatestVersion}) is available. Would you like to download it now?\n\nRelease Notes: {info.ReleaseNotes}";
                    buttons = MessageBoxButton.YesNo;
                }

                var result = MessageBox.Show(msg, info.IsMandatory ? "Mandatory Update Required" : "Update Available", buttons, MessageBoxImage.Information);
                
                // Mandatory updates go on to download whichever button was pressed; optional ones
                // need Yes.
                if (result == MessageBoxResult.Yes || info.IsMandatory)
                {
                    UpdateStatusText.Text = "Downloading update...";
                    var targetPath = await updateManager.DownloadUpdateAsync(info, (progress) => 
                    {
                        // Dispatcher.Invoke moves each progress report onto the UI thread,
                        // whatever thread raises it. P0 multiplies by 100, so 0.456 shows as 46 %.
                        Dispatcher.Invoke(() => UpdateStatusText.Text = $"Downloading update... {progress:P0}");
                    });
                    
                    // A null path covers both a failed download and a failed verification, which
                    // matches the combined wording of the error box.
                    if (targetPath != null)
                    {
                        UpdateStatusText.Text = "Download complete.";
                        // Cancel leaves the application running without starting the updater; only
                        // OK hands off.
                        if (MessageBox.Show("Update downloaded and verified. The application will now close to install the update.", "Ready to Install", MessageBoxButton.OKCancel, MessageBoxImage.Information) == MessageBoxResult.OK)
                        {
                            // Hand off to Updater
                            LaunchUpdater(targetPath, info.Sha256);
                        }
                    }
                    else
                    {
                        UpdateStatusText.Text = "Download failed.";
                        MessageBox.Show("Failed to download or verify the update. Please check the logs for details.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            else
            {
                UpdateStatusText.Text = "You are up to date.";
            }
        }
        catch (Exception ex)
        {
            UpdateStatusText.Text = "Check failed.";
            DiagnosticsManager.LogException(ex, "Manual update check failed");
        }
        finally
        {
            CheckUpdatesButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Finds the updater executable, starts it elevated with the package path and expected hash,
    /// then shuts the application down. If no updater is found or it cannot start, the user sees an
    /// error and the application keeps running.
    /// </summary>
    private void LaunchUpdater(string msixPath, string sha256)
    {
        try
        {
            string? updaterPath = null;
            var searchedPaths = new System.Collections.Generic.List<string>();

            // Try packaged location first
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    // Package.Current can throw when the process has no package identity. The
                    // inner catch logs that, and the local fallbacks are tried instead.
                    var packagePathStr = global::Windows.ApplicationModel.Package.Current.InstalledLocation.Path;
                    searchedPaths.Add($"Package Root: {packagePathStr}");
                    
                    // Searches every subfolder of the install location and takes the first match.
                    var found = System.IO.Directory.GetFiles(packagePathStr, "AIImageFix.Updater.exe", System.IO.SearchOption.AllDirectories);
                    if (found.Length > 0) updaterPath = found[0];
                }
            }
            catch (Exception ex)
            {
                DiagnosticsManager.LogException(ex, "Failed to search package location");
            }

            // Fallback to local paths
            if (updaterPath == null)
            {
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                // Each candidate is combined with the application base directory and tried in
                // order; the first existing file wins.
                string[] localPaths = new[] { 
                    "AIImageFix.Updater.exe", 
                    Path.Combine("AIImageFix.Updater", "AIImageFix.Updater.exe"),
                    Path.Combine("..", "AIImageFix.Updater", "AIImageFix.Updater.exe"),
                    Path.Combine("bin", "x64", "Release", "net9.0-windows10.0.19041.0", "publish", "AIImageFix.Updater.exe")
                };

                foreach (var path in localPaths)
                {
                    var full = Path.Combine(baseDir, path);
                    searchedPaths.Add(full);
                    if (File.Exists(full)) { updaterPath = full; break; }
                }
            }

            if (updaterPath != null)
            {
                DiagnosticsManager.Log($"Launching updater at: {updaterPath}", "INFO");
                // Quoting the package path keeps spaces intact when arguments are split, and the
                // hash follows as the second argument. The runas verb, which needs
                // UseShellExecute, asks for elevation; a refused prompt throws into the outer
                // catch before Shutdown runs.
                Process.Start(new ProcessStartInfo(updaterPath, $"\"{msixPath}\" {sha256}") { UseShellExecute = true, Verb = "runas" });
                Application.Current.Shutdown();
            }
            else
            {
                // Listing every searched location shows, in the log and to the user, where the
                // updater was expected.
                var msg = "Could not find the updater utility. Paths searched:\n" + string.Join("\n", searchedPaths);
                DiagnosticsManager.Log(msg, "ERROR");
                MessageBox.Show(msg, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        catch (Exception ex)
        {
            DiagnosticsManager.LogException(ex, "Failed to launch updater");
            MessageBox.Show($"Failed to launch updater: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
