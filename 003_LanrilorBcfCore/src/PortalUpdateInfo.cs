/*
 * Read-only record of the plugin's update status: versions, whether an update is required,
 * download and installer links with their SHA-256 values, release notes and publish time. Setters
 * are internal, and text fields default to empty rather than null.
 */
using System;

namespace Lanrilor.Bcf.Core
{
    public sealed class PortalUpdateInfo
    {
        public bool UpdateAvailable { get; internal set; }
        public bool Required { get; internal set; }
        public string LatestVersion { get; internal set; } = string.Empty;
        public string MinimumSupportedVersion { get; internal set; } = string.Empty;
        public string DownloadUrl { get; internal set; } = string.Empty;
        public string Sha256 { get; internal set; } = string.Empty;
        public string InstallerUrl { get; internal set; } = string.Empty;
        public string InstallerSha256 { get; internal set; } = string.Empty;
        public string[] ReleaseNotes { get; internal set; } = new string[0];
        public DateTime PublishedAtUtc { get; internal set; }
    }
}
