using System.Text.Json.Serialization;

namespace AIImageFix.Core
{
    /// <summary>
    /// Describes an available update. The defaults apply when fields are missing from the source
    /// data.
    /// </summary>
    public class UpdateInfo
    {
        public string LatestVersion { get; set; } = "1.0.3.0";
        public string MinSupportedVersion { get; set; } = "0.9.0.0"; // Minimum version that can self-update
        public string ReleaseNotes { get; set; } = "";
        public bool IsMandatory { get; set; }
        public string DownloadUrl { get; set; } = "";
        /// <summary>
        /// Expected hash of the download. Empty when none is given.
        /// </summary>
        public string Sha256 { get; set; } = "";
    }

    /// <summary>
    /// Source-generated serialisation for UpdateInfo, used to read the update manifest.
    /// </summary>
    [JsonSerializable(typeof(UpdateInfo))]
    internal partial class UpdateInfoContext : JsonSerializerContext
    {
    }
}
