/*
 * Data contract for a release description, mapping each property to a lower-camel-case member name
 * such as version or sha256; every field is a plain string, so parsing and checking are left to
 * callers.
 */
using System.Runtime.Serialization;

namespace LanShareAssistant.Application.Updates
{
    [DataContractAttribute]
    public sealed class ReleaseManifest
    {
        /// <summary>
        /// UpdateCoordinator.Check parses this with Version.TryParse and fails with
        /// UPDATE_VERSION_INVALID if it cannot.
        /// </summary>
        [DataMemberAttribute(Name = "version", Order = 1)] public string Version { get; set; }
        [DataMemberAttribute(Name = "fileName", Order = 2)] public string FileName { get; set; }
        [DataMemberAttribute(Name = "downloadUrl", Order = 3)] public string DownloadUrl { get; set; }
        [DataMemberAttribute(Name = "sha256", Order = 4)] public string Sha256 { get; set; }
        [DataMemberAttribute(Name = "publishedAt", Order = 5)] public string PublishedAt { get; set; }
        [DataMemberAttribute(Name = "summary", Order = 6)] public string Summary { get; set; }
        [DataMemberAttribute(Name = "releaseNotesUrl", Order = 7)] public string ReleaseNotesUrl { get; set; }
    }
}
