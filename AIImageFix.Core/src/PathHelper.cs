/*
 * Picks the folders the app uses for data, downloaded updates and diagnostics. It distinguishes a
 * packaged MSIX install, a portable copy recognised by a Models folder beside the app, and an
 * ordinary unpacked install. The package check in IsMsix runs once and is cached for the data and
 * update paths to branch on.
 */
using System;
using System.IO;
using Windows.Storage;
using Windows.ApplicationModel;

namespace AIImageFix.Core
{
    public static class PathHelper
    {
        /// <summary>
        /// Null means the package check has not run yet.
        /// </summary>
        private static bool? _isMsix;
        public static bool IsMsix
        {
            get
            {
                if (_isMsix == null)
                {
                    try {
                        // Package.Current throws when the process has no package identity, so the
                        // catch treats that case as not packaged.
                        if (OperatingSystem.IsWindows())
                            _isMsix = Package.Current != null;
                        else
                            _isMsix = false;
                    } catch { _isMsix = false; }
                }
                return _isMsix.Value;
            }
        }

        public static string GetAppDataPath()
        {
            if (IsMsix)
            {
                return ApplicationData.Current.LocalFolder.Path;
            }
            
            // Check for portable: if Models folder exists in current directory
            string currentDir = AppDomain.CurrentDomain.BaseDirectory;
            // Portable mode keeps data in the application's base directory itself, alongside the
            // Models folder.
            if (Directory.Exists(Path.Combine(currentDir, "Models")))
            {
                return currentDir; // Portable mode
            }

            // Unpacked: User's AppData\Local\AIImageFix
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AIImageFix");
        }

        public static string GetUpdatesPath()
        {
            if (IsMsix)
            {
                return Path.Combine(ApplicationData.Current.LocalCacheFolder.Path, "Updates");
            }
            // Unpacked installs place updates under the shared ProgramData folder rather than a
            // per-user one.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AIImageFix", "Updates");
        }

        public static string GetDiagnosticsPath()
        {
            // We want diagnostics in a place the user can find and zip easily
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "AIImageFix");
        }
    }
}
