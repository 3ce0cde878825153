/*
 * Names four update states, from up to date through to error.
 */
using System.Text.Json.Serialization;

namespace AIImageFix.Core
{
    public enum UpdateStatus
    {
        UpToDate,
        UpdateAvailable,
        UpdateDownloaded,
        Error
    }
}
