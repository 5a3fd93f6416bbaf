using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.Storage;

namespace EVNOVIO.Services
{
    /// <summary>
    /// Result of an update check: the installed version and the newest remote package of one
    /// source (LatestRelease for GitHub, LatestPackage for OneDrive).
    /// </summary>
    public sealed class UpdateCheckResult
    {
        public Version CurrentVersion { get; set; }
        public UpdateSource Source { get; set; }
        public GitHubRelease LatestRelease { get; set; }
        public OneDrivePackage LatestPackage { get; set; }
        public bool HasUpdate { get; set; }
    }

    /// <summary>
    /// A GitHub release as the releases API returns it; Version and AppxBundle are filled in by
    /// UpdateCheckService.PopulateRelease.
    /// </summary>
    public sealed class GitHubRelease
    {
        [JsonProperty("tag_name")] public string TagName { get; set; }
        [JsonProperty("assets")] public GitHubReleaseAsset[] Assets { get; set; }
        [JsonIgnore] public Version Version { get; set; }
        [JsonIgnore] public GitHubReleaseAsset AppxBundle { get; set; }
    }

    public sealed class GitHubReleaseAsset
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("browser_download_url")] public string DownloadUrl { get; set; }
    }

    public sealed class UpdateDownloadResult
    {
        public StorageFile File { get; set; }
        public string FileName { get; set; }
        public long BytesDownloaded { get; set; }
    }

    public sealed class OneDrivePackage
    {
        public string Name { get; set; }
        public string DownloadUrl { get; set; }
        public Version Version { get; set; }
    }

    /// <summary>
    /// One item of a OneDrive (Graph driveItem) children listing; folders carry a "folder" facet.
    /// </summary>
    public sealed class OneDriveChild
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("@microsoft.graph.downloadUrl")] public string DownloadUrl { get; set; }
        [JsonProperty("folder")] public JObject Folder { get; set; }
        [JsonIgnore] public bool IsFolder => Folder != null;
    }

    public sealed class OneDriveChildrenResponse
    {
        [JsonProperty("value")] public List<OneDriveChild> Value { get; set; }
        [JsonProperty("@odata.nextLink")] public string NextLink { get; set; }
    }

    public sealed class UpdateServiceException : Exception
    {
        public UpdateServiceException(UpdateServiceErrorKind kind, string message, Exception innerException = null, int? statusCode = null)
            : base(message, innerException)
        {
            Kind = kind;
            StatusCode = statusCode;
        }

        public UpdateServiceErrorKind Kind { get; }

        /// <summary>HTTP status of the failed response, when there was one.</summary>
        public int? StatusCode { get; }
    }
}
